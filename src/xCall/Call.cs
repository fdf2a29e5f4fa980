using System;
using System.Globalization;
using System.Xml;

namespace xCall
{
	[Flags]
	public enum CallStateEnum
	{
		IDLE = 1, OFFERING = 2, DIALTONE = 4, DIALING = 8, RINGBACK = 16, BUSY = 32, CONNECTED = 64,
		PROCEEDING = 128, ONHOLD = 256, CONFERENCED = 512, DISCONNECTED = 1024, PARKED = 2048
	}

	/// <summary>
	/// One call slot of a line. The data of an ended call stays until ResetData or the next call in
	/// the slot, so the journal can still read it.
	/// </summary>
	public class Call
	{
		string _name;
		Contact _contact;

		public Call(Line owner)
		{
			Owner = owner;
			State = CallStateEnum.IDLE;
			OldState = CallStateEnum.IDLE;
			ResetData();
		}

		public Line Owner { get; private set; }
		/// <summary>The server's id of the call.</summary>
		public int Id { get; private set; }
		public CallStateEnum State { get; private set; }
		public CallStateEnum OldState { get; private set; }
		public bool WasConnected { get; private set; }
		public bool IsInbound { get; private set; }
		public bool IsEnquiry { get; private set; }
		public bool IsUGCall { get; private set; }
		public bool IsCompleted { get; set; }
		public bool StarterStarted { get; set; }
		public int Features { get; private set; }
		public int Features2 { get; private set; }
		public string Charge { get; private set; }
		public string RedirData { get; private set; }
		public string MainNumber { get; private set; }
		public DateTime StartTime { get; private set; }

		/// <summary>
		/// The stored contact with this number, else one with the server's name that is not stored.
		/// </summary>
		public Contact Contact
		{
			get
			{
				if (_contact == null || !_contact.IsStored)
				{
					Contact c = Contact.GetContactByNumber(MainNumber);
					if (c != null)
						_contact = c;
					else if (_contact == null || _contact.TelHome != MainNumber || _contact.SecondName != _name)
						_contact = new Contact() { SecondName = _name, TelHome = MainNumber };
				}
				return _contact;
			}
		}

		public string FullCallerID
		{
			get
			{
				string name = Contact.FullName;
				if (string.IsNullOrEmpty(name))
					return MainNumber;
				if (string.IsNullOrEmpty(MainNumber))
					return name;
				return name + " (" + MainNumber + ")";
			}
		}

		/// <summary>
		/// The number with only the characters a phone dials.
		/// </summary>
		public string DialableNumber
		{
			get
			{
				string s = "";
				foreach (char c in MainNumber)
				{
					if ((c >= '0' && c <= '9') || c == '+' || c == '*' || c == '#')
						s += c;
				}
				return s;
			}
		}

		public string FriendlyCallerID()
		{
			string name = Contact.FullName;
			return !string.IsNullOrEmpty(name) ? name : string.IsNullOrEmpty(MainNumber) ? "<UNBEKANNT>" : MainNumber;
		}

		/// <summary>
		/// Seconds since the call began.
		/// </summary>
		public int Age()
		{
			return (int)(DateTime.Now - StartTime).TotalSeconds;
		}

		public string StateString()
		{
			switch (State)
			{
			case CallStateEnum.OFFERING:		return Strings.StateOffering;
			case CallStateEnum.DIALTONE:
			case CallStateEnum.DIALING:			return Strings.StateDialing;
			case CallStateEnum.RINGBACK:		return Strings.StateRingback;
			case CallStateEnum.BUSY:			return Strings.StateBusy;
			case CallStateEnum.CONNECTED:		return Strings.StateConnected;
			case CallStateEnum.PROCEEDING:		return Strings.StateProceeding;
			case CallStateEnum.ONHOLD:			return Strings.StateOnhold;
			case CallStateEnum.CONFERENCED:		return Strings.StateConferenced;
			case CallStateEnum.DISCONNECTED:	return Strings.StateDisconnected;
			case CallStateEnum.PARKED:			return Strings.StateParked;
			default:							return Strings.StateIdle;
			}
		}

		public void ResetData()
		{
			Id = 0;
			WasConnected = false;
			IsInbound = false;
			IsEnquiry = false;
			IsUGCall = false;
			IsCompleted = false;
			StarterStarted = false;
			Features = 0;
			Features2 = 0;
			Charge = "";
			RedirData = "";
			MainNumber = "";
			_name = "";
			_contact = null;
			StartTime = DateTime.Now;
		}

		/// <summary>
		/// Reads the slot's call element; null means the slot is idle.
		/// </summary>
		internal void ReadXML(XmlNode node)
		{
			CallStateEnum state = CallStateEnum.IDLE;
			if (node != null)
			{
				if (!Enum.TryParse(Line.Attr(node, "state"), out state))
					state = CallStateEnum.IDLE;
				int.TryParse(Line.Attr(node, "id"), out int id);
				// a new call in this slot starts with fresh data
				if (State == CallStateEnum.IDLE || id != Id)
					ResetData();
				Id				= id;
				IsInbound		= Line.Attr(node, "inbound") == "true";
				IsEnquiry		= Line.Attr(node, "enquiry") == "true";
				IsUGCall		= Line.Attr(node, "ug") == "true";
				// also set by App once the CCBS offer was shown
				IsCompleted		|= Line.Attr(node, "completed") == "true";
				Features		= Hex(Line.Attr(node, "features"));
				Features2		= Hex(Line.Attr(node, "features2"));
				MainNumber		= Line.Attr(node, "number");
				_name			= Line.Attr(node, "name");
				Charge			= Line.Attr(node, "charge");
				RedirData		= Line.Attr(node, "redir");
				if (DateTime.TryParseExact(Line.Attr(node, "start"), "d.M.yyyy H:m:s", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start))
					StartTime	= start;
			}
			if (state != State)
			{
				OldState = State;
				State = state;
				if (state == CallStateEnum.CONNECTED)
					WasConnected = true;
			}
		}

		static int Hex(string s)
		{
			int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v);
			return v;
		}
	}
}
