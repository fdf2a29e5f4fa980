// Plain stand-in for Microsoft Outlook (its interop assembly), so xCall builds and runs without it.
// One session per process, kept in memory: a root folder with empty default contacts and calendar
// folders, holding what the code adds.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlDefaultFolders { olFolderCalendar = 9, olFolderContacts = 10 }

	public enum OlItemType { olAppointmentItem = 1, olContactItem = 2 }

	public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3 }

	public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }

	public delegate void ItemsEvents_ItemAddEventHandler(object Item);

	public delegate void ItemsEvents_ItemChangeEventHandler(object Item);

	public delegate void ItemsEvents_ItemRemoveEventHandler();

	public interface _Application
	{
		NameSpace GetNamespace(string Type);
		string Version { get; }
		NameSpace Session { get; }
	}

	public class ApplicationClass : _Application
	{
		// Outlook runs once per machine, so every instance shares the one session.
		static readonly NameSpace _session = new NameSpace();

		public NameSpace GetNamespace(string Type)
		{
			return _session;
		}

		public string Version
		{
			// Gives this assembly's version, not an Outlook version number as Outlook would.
			get { return typeof(ApplicationClass).Assembly.GetName().Version.ToString(); }
		}

		public NameSpace Session
		{
			get { return _session; }
		}
	}

	public class NameSpace
	{
		internal readonly Dictionary<string, object> ItemsByID = new Dictionary<string, object>();
		readonly MAPIFolder _contacts, _calendar;

		internal NameSpace()
		{
			string store = Guid.NewGuid().ToString("N").ToUpperInvariant();
			_contacts = new MAPIFolder(this, "Kontakte", store, OlItemType.olContactItem);
			_calendar = new MAPIFolder(this, "Kalender", store, OlItemType.olAppointmentItem);
			var root = new MAPIFolder(this, "Persönliche Ordner", store, 0);
			root.Folders.List.Add(_contacts);
			root.Folders.List.Add(_calendar);
			Folders = new Folders();
			Folders.List.Add(root);
		}

		public Folders Folders { get; }

		public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
		{
			return FolderType == OlDefaultFolders.olFolderContacts ? _contacts : _calendar;
		}

		public object GetItemFromID(string EntryIDItem, object EntryIDStore)
		{
			// An unknown ID throws KeyNotFoundException from the dictionary, where Outlook raises
			// a COM error.
			return ItemsByID[EntryIDItem];
		}

		public Recipient CreateRecipient(string RecipientName)
		{
			return new Recipient();
		}

		public MAPIFolder GetSharedDefaultFolder(Recipient Recipient, OlDefaultFolders FolderType)
		{
			// Always throws here, while Outlook returns the shared folder of a resolved recipient
			// it can reach.
			throw new InvalidOperationException("The recipient could not be resolved.");
		}
	}

	public class Folders : IEnumerable
	{
		internal readonly List<MAPIFolder> List = new List<MAPIFolder>();

		public int Count
		{
			get { return List.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return List.GetEnumerator();
		}
	}

	public class MAPIFolder
	{
		internal MAPIFolder(NameSpace session, string name, string storeID, OlItemType defaultItemType)
		{
			Name = name;
			StoreID = storeID;
			DefaultItemType = defaultItemType;
			Items = new Items(session, this);
		}

		public string Name { get; }
		public string StoreID { get; }
		public OlItemType DefaultItemType { get; }
		public Items Items { get; }
		public Folders Folders { get; } = new Folders();

		public void Display()
		{
		}
	}

	public class Items : IEnumerable
	{
		readonly NameSpace _session;
		readonly MAPIFolder _folder;
		readonly List<object> _list = new List<object>();

		internal Items(NameSpace session, MAPIFolder folder)
		{
			_session = session;
			_folder = folder;
		}

		public event ItemsEvents_ItemAddEventHandler ItemAdd;
		public event ItemsEvents_ItemChangeEventHandler ItemChange;
		public event ItemsEvents_ItemRemoveEventHandler ItemRemove { add { } remove { } }	// nothing is removed here

		public int Count
		{
			get { return _list.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		// The item is in the folder at once; its first Save raises ItemAdd.
		public object Add(object Type)
		{
			// In Outlook, an item from Add appears in the folder only after it is saved; here it
			// is listed, and found by GetItemFromID, at once.
			var type = Type == null || Type is System.Reflection.Missing ? _folder.DefaultItemType : (OlItemType)Convert.ToInt32(Type);
			string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
			object item = type == OlItemType.olContactItem ? new ContactItem(_folder, id)
				: type == OlItemType.olAppointmentItem ? new AppointmentItem(_folder, id)
				: throw new ArgumentException("Unknown item type", "Type");
			_list.Add(item);
			_session.ItemsByID.Add(id, item);
			return item;
		}

		internal void Saved(object item, bool before)
		{
			if (before)
				ItemChange?.Invoke(item);
			else
				ItemAdd?.Invoke(item);
		}
	}

	// What contacts and appointments share: their folder, id, and Save (the first raises ItemAdd,
	// later ones ItemChange).
	public abstract class Item
	{
		readonly MAPIFolder _folder;
		bool _saved;

		internal Item(MAPIFolder folder, string entryID)
		{
			_folder = folder;
			EntryID = entryID;
		}

		public string EntryID { get; }

		public object Parent
		{
			get { return _folder; }
		}

		public void Save()
		{
			_folder.Items.Saved(this, _saved);
			_saved = true;
		}
	}

	public class ContactItem : Item
	{
		internal ContactItem(MAPIFolder folder, string entryID) : base(folder, entryID)
		{
		}

		public string FirstName { get; set; } = "";
		public string LastName { get; set; } = "";
		public string CompanyName { get; set; } = "";
		public string HomeTelephoneNumber { get; set; } = "";
		public string Home2TelephoneNumber { get; set; } = "";
		public string BusinessTelephoneNumber { get; set; } = "";
		public string Business2TelephoneNumber { get; set; } = "";
		public string MobileTelephoneNumber { get; set; } = "";
		public string BusinessAddressCity { get; set; } = "";
		public string BusinessAddressStreet { get; set; } = "";
		public string BusinessAddressPostalCode { get; set; } = "";

		/// <summary>
		/// Shows nothing; in Outlook, Display opens the item in a window.
		/// </summary>
		public void Display(object Modal)
		{
		}
	}

	public class AppointmentItem : Item
	{
		internal AppointmentItem(MAPIFolder folder, string entryID) : base(folder, entryID)
		{
		}

		public string Subject { get; set; } = "";
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public OlBusyStatus BusyStatus { get; set; } = OlBusyStatus.olBusy;
		public OlSensitivity Sensitivity { get; set; }
	}

	// Resolves no one: there is no address book here.
	public class Recipient
	{
		public void Resolve()
		{
		}

		public bool Resolved
		{
			// Always false, while Outlook resolves names against its address books.
			get { return false; }
		}
	}
}
