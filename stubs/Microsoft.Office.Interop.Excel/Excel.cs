// Plain stand-in for Microsoft Excel (its interop assembly), so xCall builds and runs without it.
// A workbook is a UTF-8 text file: one line per row of the first sheet, cells separated by TAB,
// with \t, \n, \r and \\ escaped in values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
	public class ApplicationClass
	{
		public Workbooks Workbooks { get; } = new Workbooks();

		/// <summary>
		/// Does nothing here, while Excel's Quit ends the Excel application.
		/// </summary>
		public void Quit()
		{
		}
	}

	public class Workbooks
	{
		/// <summary>
		/// Every argument but Filename is ignored, so ReadOnly, Password and the rest have no
		/// effect here, unlike Excel.
		/// </summary>
		public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
		{
			return new Workbook(Filename);
		}
	}

	public class Workbook
	{
		readonly string _path;
		internal readonly List<List<string>> Rows = new List<List<string>>();

		internal Workbook(string path)
		{
			_path = path;
			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				var row = new List<string>();
				foreach (string cell in line.Split('\t'))
					row.Add(Unescape(cell));
				Rows.Add(row);
			}
			ReadOnly = (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
			Worksheets = new Sheets(new Worksheet(this));
		}

		public bool ReadOnly { get; }

		public Sheets Worksheets { get; }

		public void Save()
		{
			var lines = new List<string>();
			foreach (var row in Rows)
			{
				var cells = new List<string>();
				foreach (string cell in row)
					cells.Add(cell.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"));
				lines.Add(string.Join("\t", cells));
			}
			File.WriteAllLines(_path, lines);
		}

		public void Close(object SaveChanges, object Filename, object RouteWorkbook)
		{
			// Without a true SaveChanges nothing is saved, whereas Excel asks the user about
			// unsaved changes when the argument is omitted.
			if (SaveChanges is bool && (bool)SaveChanges)
				Save();
		}

		static string Unescape(string s)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\' && i + 1 < s.Length)
				{
					char c = s[++i];
					sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
				}
				else
					sb.Append(s[i]);
			}
			return sb.ToString();
		}
	}

	public class Sheets
	{
		readonly Worksheet[] _sheets;

		internal Sheets(params Worksheet[] sheets)
		{
			_sheets = sheets;
		}

		// 1-based, as in Excel.
		public object get_Item(object Index)
		{
			return _sheets[Convert.ToInt32(Index) - 1];
		}
	}

	public class Worksheet
	{
		internal readonly Workbook Book;

		internal Worksheet(Workbook book)
		{
			Book = book;
		}

		// Cells as "A3"; Cell2 is the opposite corner.
		public Range get_Range(object Cell1, object Cell2)
		{
			int r1, c1, r2, c2;
			Parse((string)Cell1, out r1, out c1);
			if (Cell2 is string)
				Parse((string)Cell2, out r2, out c2);
			else
			{
				r2 = r1;
				c2 = c1;
			}
			return new Range(this, r1, c1, r2, c2);
		}

		static void Parse(string cell, out int row, out int col)
		{
			int i = 0;
			col = 0;
			for (; i < cell.Length && char.IsLetter(cell[i]); i++)
				col = col * 26 + (char.ToUpperInvariant(cell[i]) - 'A' + 1);
			row = int.Parse(cell.Substring(i));
		}
	}

	public class Range
	{
		const int LastColumn = 16384;
		readonly Worksheet _sheet;
		readonly int _r1, _c1, _r2, _c2;

		internal Range(Worksheet sheet, int r1, int c1, int r2, int c2)
		{
			_sheet = sheet;
			_r1 = r1;
			_c1 = c1;
			_r2 = r2;
			_c2 = c2;
		}

		List<List<string>> Rows { get { return _sheet.Book.Rows; } }

		public Range EntireRow
		{
			get { return new Range(_sheet, _r1, 1, _r2, LastColumn); }
		}

		// The value of the first cell: its text, or null when empty.
		public object get_Value(object RangeValueDataType)
		{
			if (_r1 > Rows.Count || _c1 > Rows[_r1 - 1].Count || Rows[_r1 - 1][_c1 - 1] == "")
				return null;
			return Rows[_r1 - 1][_c1 - 1];
		}

		public void set_Value(object RangeValueDataType, object value)
		{
			string text = Convert.ToString(value) ?? "";
			for (int r = _r1; r <= _r2; r++)
				for (int c = _c1; c <= _c2; c++)
				{
					while (Rows.Count < r)
						Rows.Add(new List<string>());
					var row = Rows[r - 1];
					while (row.Count < c)
						row.Add("");
					row[c - 1] = text;
				}
		}

		// Inserts empty rows at the range's rows; the rows below move down.
		public object Insert(object Shift, object CopyOrigin)
		{
			for (int r = _r1; r <= _r2; r++)
				if (r <= Rows.Count)
					Rows.Insert(r - 1, new List<string>());
			return true;
		}
	}
}
