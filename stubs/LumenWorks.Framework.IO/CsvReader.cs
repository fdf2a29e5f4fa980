// Plain stand-in for the LumenWorks CSV reader, so xCall builds and runs without it.
// The parsing is handed on to the CsvHelper package.
using System;
using System.IO;

namespace LumenWorks.Framework.IO.Csv
{
	public class CsvReader : IDisposable
	{
		CsvHelper.CsvReader _csv;
		bool _hasHeaders;

		public CsvReader(TextReader reader, bool hasHeaders)
		{
			_hasHeaders = hasHeaders;
			_csv = CsvHelper.CsvReader.Create(reader, CsvHelper.CsvReaderOptions.Default with { Separator = ',', HasHeader = hasHeaders }, false);
		}

		// Before the first record: the number of header fields, as LumenWorks gives it.
		public int FieldCount
		{
			get { return _hasHeaders && _csv.RowNumber == 0 ? _csv.Headers.Count : _csv.FieldCount; }
		}

		public int GetFieldIndex(string header)
		{
			int i;
			return _csv.TryGetFieldIndex(header, out i) ? i : -1;
		}

		public bool ReadNextRecord()
		{
			return _csv.Read();
		}

		public string this[int field]
		{
			get { return _csv.GetString(field); }
		}

		public void Dispose()
		{
			_csv.Dispose();
		}
	}
}
