using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;

[assembly: InternalsVisibleTo("xCall.Tests")]

namespace xCall
{
	/// <summary>
	/// A contact, and the shared store of all contacts read from Outlook, CSV files, Excel and the
	/// directory search.
	/// </summary>
	public class Contact
	{
		public enum OriginEnum { Outlook, OutlookCSV, ODBC, Twix, Excel }

		static List<Contact> _contacts = new List<Contact>();
		static HashSet<string> _keys = new HashSet<string>();

		public Contact()
		{
		}

		/// <summary>
		/// From a child of TwixResult.
		/// </summary>
		public Contact(XmlNode node)
		{
			SecondName	= Line.Attr(node, "Name");
			FirstName	= Line.Attr(node, "Firstname");
			Street		= Line.Attr(node, "Street");
			StreetNbr	= Line.Attr(node, "StrNbr");
			Zip			= Line.Attr(node, "Zip");
			City		= Line.Attr(node, "City");
			TelHome		= Line.Attr(node, "Number");
		}

		public OriginEnum Origin { get; set; }
		public string FirstName { get; set; }
		public string SecondName { get; set; }
		public string Company { get; set; }
		public string Street { get; set; }
		public string StreetNbr { get; set; }
		public string Zip { get; set; }
		public string City { get; set; }
		public string TelHome { get; set; }
		public string TelHome2 { get; set; }
		public string TelBusiness { get; set; }
		public string TelBusiness2 { get; set; }
		public string TelMobile { get; set; }
		public string EntryID { get; set; }
		public string StoreID { get; set; }
		public bool IsStored { get; private set; }

		public string FullName
		{
			get
			{
				string name = ((FirstName ?? "") + " " + (SecondName ?? "")).Trim();
				return name.Length > 0 ? name : (Company ?? "");
			}
		}

		public static int Count
		{
			get { lock (_contacts) return _contacts.Count; }
		}

		/// <summary>
		/// With unique set, a contact with the same origin, names and numbers as a stored one is not
		/// stored again (the modules are read again on every settings message).
		/// </summary>
		public static void AddContact(Contact c, bool unique)
		{
			string key = string.Join("\t", c.Origin, c.FirstName, c.SecondName, c.Company, c.TelHome, c.TelHome2, c.TelBusiness, c.TelBusiness2, c.TelMobile);
			lock (_contacts)
			{
				if (!_keys.Add(key) && unique)
					return;
				c.IsStored = true;
				_contacts.Add(c);
			}
		}

		public static Contact GetContactByNumber(string number)
		{
			lock (_contacts)
			{
				foreach (Contact c in _contacts)
				{
					if (SameNumber(number, c.TelHome) || SameNumber(number, c.TelHome2) || SameNumber(number, c.TelBusiness)
						|| SameNumber(number, c.TelBusiness2) || SameNumber(number, c.TelMobile))
						return c;
				}
			}
			return null;
		}

		/// <summary>
		/// Compares digits only. A number written with a leading 0, 00 or + is an outside number;
		/// two of them meet when one, without its leading zeros, ends with the other (6 digits at
		/// least), so "044 123 45 67" and "+41 (44) 123 45 67" meet. Extensions must be equal.
		/// </summary>
		static bool SameNumber(string a, string b)
		{
			string x = NumberKey(a, out bool outsideA);
			string y = NumberKey(b, out bool outsideB);
			if (x.Length == 0 || y.Length == 0 || outsideA != outsideB)
				return false;
			if (x == y)
				return true;
			return outsideA && ((x.Length >= 6 && y.EndsWith(x)) || (y.Length >= 6 && x.EndsWith(y)));
		}

		static string NumberKey(string number, out bool outside)
		{
			StringBuilder digits = new StringBuilder();
			foreach (char ch in number ?? "")
			{
				if (ch >= '0' && ch <= '9')
					digits.Append(ch);
			}
			string d = digits.ToString();
			outside = d.StartsWith("0") || (number ?? "").TrimStart().StartsWith("+");
			return d.TrimStart('0');
		}

		/// <summary>
		/// Reads a CSV file with the column names of an Outlook export (as OutlookHelper.ReadCsv) on
		/// a thread; InitModules counts it as pending until then.
		/// </summary>
		public static void ReadAsyncFromFile(string file, OriginEnum origin)
		{
			Thread t = new Thread(() =>
			{
				ReadFromFile(file, origin);
				ModuleDone();
			});
			t.IsBackground = true;
			t.Start();
		}

		static void ReadFromFile(string file, OriginEnum origin)
		{
			if (!File.Exists(file))
			{
				Log.W("Contact file {0} not found", file);
				return;
			}
			try
			{
				using (LumenWorks.Framework.IO.Csv.CsvReader csv = new LumenWorks.Framework.IO.Csv.CsvReader(new StreamReader(file, Encoding.Default), true))
				{
					int firstName	= csv.GetFieldIndex("Vorname");
					int secondName	= csv.GetFieldIndex("Nachname");
					int company		= csv.GetFieldIndex("Firma");
					int telHome		= csv.GetFieldIndex("Telefon privat");
					int telBusiness	= csv.GetFieldIndex("Telefon geschäftlich");
					int telMobile	= csv.GetFieldIndex("Mobiltelefon");
					int telBusiness2 = csv.GetFieldIndex("Telefon geschäftlich 2");
					int telHome2	= csv.GetFieldIndex("Telefon privat 2");
					if (firstName == -1 || secondName == -1 || company == -1 || telHome == -1 || telBusiness == -1 || telMobile == -1 || telBusiness2 == -1 || telHome2 == -1)
					{
						Log.W("Missing columns in {0}", file);
						return;
					}
					while (csv.ReadNextRecord())
					{
						Contact con			= new Contact();
						con.FirstName		= csv[firstName];
						con.SecondName		= csv[secondName];
						con.Company			= csv[company];
						con.TelHome			= csv[telHome];
						con.TelHome2		= csv[telHome2];
						con.TelBusiness		= csv[telBusiness];
						con.TelBusiness2	= csv[telBusiness2];
						con.TelMobile		= csv[telMobile];
						con.Origin			= origin;
						AddContact(con, true);
					}
				}
				Log.W("Read {0}, {1} contacts in all", file, Count);
			}
			catch (Exception e)
			{
				Log.W(e);
			}
		}

		static void ModuleDone()
		{
			(App.Current as App).DecreaseModuleCount();
		}
	}
}
