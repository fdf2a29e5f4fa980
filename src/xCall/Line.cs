// Wire format between xCall and its telephone server (the stand-in in stubs/xCallServer speaks it).
// The client ends every message with CRLF (IPLink.Send), the server ends each with a NUL byte.
// Attribute values are plain XML attribute values (escaped by the XML writer) unless noted.
//
// Server -> client, children of one <X-call> element:
//   <line id="1a" main="true" name="Anna Muster" address="201" user="anna" defaultUser="anna"
//         absence="" twin="" agent="false" agentState="LoggedOut" agentID="" pbx="Others"
//         phoneIP="" accessCode="0" state="Connected">
//     <call slot="main" id="7" state="CONNECTED" inbound="false" enquiry="false" ug="false"
//           completed="false" features="0" features2="0" number="0791234567" name="Hans Meier"
//           charge="" redir="" start="13.12.2026 14:03:05" />
//   </line>
//   A line element is the line's whole state: every attribute above is sent each time.
//   id: the line id in hex. main: "true" only on the line that belongs to the receiving client.
//   state: a Line.TermStateEnum name; agentState: a Line.AgentStateEnum name; pbx: a Line.PBXEnum
//   name; accessCode: the outside-line code (Line.PBXAccessCode).
//   call: one per slot that is not idle; slot is main, enq, conf or queue0 ... queue4, and a slot
//   that is not listed is idle. id: the server's id of the call (decimal). state: a CallStateEnum
//   name. features, features2: hex bit masks. start: d.M.yyyy H:m:s, when the call began.
//   <settings features="0" contactPath="" webserver="" accessToAbsences="true" />
//   <missedcalls><call NAME="" MAINNUMBER="" DURATION="0" START="d.M.yyyy H:m:s" ISINBOUND="true"
//                      WASCONNECTED="false" WASUGANSWERED="false" /></missedcalls>
//   <chat sender="anna" text="..." shout="true" echo="true" />   (sender, text URI-escaped)
//   <TwixResult RequestID="..." Count="2"><Contact Name="" Firstname="" Street="" StrNbr=""
//               Zip="" City="" Number="" /></TwixResult>      (Count in hex)
//   Plain control words instead of XML: unknown client, too many clients, trial expired, tilt,
//   ShutDown!, X-call!
//
// Client -> server, one line each:
//   Init <login> <windows user>          X-Call?
//   <X-call><cmd name="MakeCall" line="1a" call="7" number="0791234567" kst="" /></X-call>
//     name and line (the sending line's id in hex) always; the others where the command has them:
//     MakeCall (number, kst)       Dial (call, number)        Answer (call)     Drop (call)
//     Hold (call)                  UnHold (call)              SwapHold          Park (call)
//     PickUp (number: the address of the ringing line)       SetupTransfer (number, kst)
//     CompleteTransfer (conference="true" or "false")        SetupConference (number)
//     CompleteCall (call, mode: 2 asks for a callback when the busy party is free)
//     AddCommand (number: digits or a macro sent as they are) DoFollow
//     SetAgentState (state: an AgentStateEnum name, agentID)
//   <X-call><absence user="anna" start="..." end="..." subj="..." /></X-call>  (or defaultUser=,
//     line=; present="true" clears; subj URI-escaped, from Outlook URL-path-encoded; Outlook
//     sends id= and no user)
//   <X-call><chat receiver="anna" text="..." /></X-call>  (no receiver: a shout to everyone)
//   <X-call><TwixRequest Number="" Name="" Firstname="" Street="" StrNbr="" City="" Zip=""
//           RequestID="" /></X-call>  (fields URL-encoded in Latin-1)

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace xCall
{
	/// <summary>
	/// One telephone line as the server reports it, with its call slots.
	/// </summary>
	public class Line : INotifyPropertyChanged
	{
		public enum TermStateEnum
		{
			Uninitialised, Idle, Dialing, Ringback, Busy, Connected, Held, DialingEC, BusyEC, RingbackEC,
			ConnectedEC, HeldEC, DisconnectedEC, Offering, CallWaiting, ConnDisconn, DialingCC, BusyCC,
			RingbackCC, ConnectedCC, HeldCC, Conferenced, DisconnectedCC, Disconnected, OnHold, QueueCall,
			DisconnCW
		}
		public enum AgentStateEnum { LoggedOut, LoggedIn, Pause }
		public enum PBXEnum { Others, Aastra }

		const string IdleIcon = "Images/Idle.png";
		const string BusyIcon = "Images/busy.png";
		// the call slots in the order of _calls
		static readonly string[] Slots = { "main", "enq", "conf", "queue0", "queue1", "queue2", "queue3", "queue4" };

		Call[] _calls = new Call[Slots.Length];
		string _lastXml;
		string _displayName, _address, _user;
		string _icon = BusyIcon;
		TermStateEnum _state;

		public event PropertyChangedEventHandler PropertyChanged;

		public Line(uint id)
		{
			Id = id;
			for (int i = 0; i < _calls.Length; i++)
				_calls[i] = new Call(this);
			CallsChanged = new List<Call>();
		}

		public static string PBXAccessCode { get; set; } = "";

		public uint Id { get; private set; }
		public bool IsMain { get; private set; }
		public string DisplayName { get { return _displayName; } }
		public string Address { get { return _address; } }
		public string User { get { return _user; } }
		public string DefaultUser { get; private set; }
		public string Absence { get; private set; }
		public string Twin { get; private set; }
		public bool IsAgent { get; private set; }
		public AgentStateEnum AgentState { get; private set; }
		public string AgentID { get; private set; }
		public PBXEnum PBX { get; private set; }
		public string PhoneIP { get; private set; }

		/// <summary>
		/// Whether the last ReadXML changed the line, and the calls whose state it changed.
		/// </summary>
		public bool IsDirty { get; private set; }
		public List<Call> CallsChanged { get; private set; }

		public Call MainCall { get { return _calls[0]; } }
		public Call EnqCall { get { return _calls[1]; } }
		public Call ConfCall { get { return _calls[2]; } }
		public Call QueueCall(int i) { return _calls[3 + i]; }

		public string ConnectedNumber
		{
			get
			{
				foreach (Call c in _calls)
					if (c.State == CallStateEnum.CONNECTED)
						return c.MainNumber;
				return null;
			}
		}

		/// <summary>
		/// Set from outside when the link goes down; the next update is then read even if unchanged.
		/// </summary>
		public TermStateEnum State
		{
			get { return _state; }
			set
			{
				_lastXml = null;
				if (Set(ref _state, value, "State"))
					Icon = value == TermStateEnum.Idle ? IdleIcon : BusyIcon;
			}
		}

		public string Icon
		{
			get { return _icon; }
			set { Set(ref _icon, value, "Icon"); }
		}

		/// <summary>
		/// Reads one server update (the whole line state, see the header) and returns whether it
		/// differs from the last one.
		/// </summary>
		public bool ReadXML(XmlNode node)
		{
			CallsChanged = new List<Call>();
			IsDirty = node.OuterXml != _lastXml;
			if (!IsDirty)
				return false;

			IsMain = Attr(node, "main") == "true";
			Set(ref _displayName, Attr(node, "name"), "DisplayName");
			Set(ref _address, Attr(node, "address"), "Address");
			Set(ref _user, Attr(node, "user"), "User");
			DefaultUser = Attr(node, "defaultUser");
			Absence = Attr(node, "absence");
			Twin = Attr(node, "twin");
			IsAgent = Attr(node, "agent") == "true";
			Enum.TryParse(Attr(node, "agentState"), out AgentStateEnum agentState);
			AgentState = agentState;
			AgentID = Attr(node, "agentID");
			Enum.TryParse(Attr(node, "pbx"), out PBXEnum pbx);
			PBX = pbx;
			PhoneIP = Attr(node, "phoneIP");
			if (IsMain)
				PBXAccessCode = Attr(node, "accessCode");

			// a slot without a call element is idle
			XmlNode[] slotNodes = new XmlNode[_calls.Length];
			foreach (XmlNode n in node.ChildNodes)
			{
				int i = Array.IndexOf(Slots, Attr(n, "slot"));
				if (i >= 0)
					slotNodes[i] = n;
			}
			for (int i = 0; i < _calls.Length; i++)
			{
				CallStateEnum old = _calls[i].State;
				_calls[i].ReadXML(slotNodes[i]);
				if (_calls[i].State != old)
					CallsChanged.Add(_calls[i]);
			}

			Enum.TryParse(Attr(node, "state"), out TermStateEnum state);
			State = state;
			_lastXml = node.OuterXml;
			return true;
		}

		/// <summary>
		/// The attribute's value, or "" when it is missing.
		/// </summary>
		internal static string Attr(XmlNode node, string name)
		{
			return node is XmlElement e ? e.GetAttribute(name) : "";
		}

		bool Set<T>(ref T field, T value, string property)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;
			field = value;
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			return true;
		}

		#region Commands

		public void MakeCall(string number, string kst)			{ Send("MakeCall", "number", number, "kst", kst); }
		public void Dial(Call call, string number)				{ Send("Dial", "call", call.Id.ToString(), "number", number); }
		public void Answer(Call call)							{ Send("Answer", "call", call.Id.ToString()); }
		public void Drop(Call call)								{ Send("Drop", "call", call.Id.ToString()); }
		public void Hold(Call call)								{ Send("Hold", "call", call.Id.ToString()); }
		public void UnHold(Call call)							{ Send("UnHold", "call", call.Id.ToString()); }
		public void SwapHold()									{ Send("SwapHold"); }
		public void Park(Call call)								{ Send("Park", "call", call.Id.ToString()); }
		public void PickUp(string address)						{ Send("PickUp", "number", address); }
		public void SetupTransfer(string number, string kst)	{ Send("SetupTransfer", "number", number, "kst", kst); }
		public void CompleteTransfer(bool conference)			{ Send("CompleteTransfer", "conference", conference ? "true" : "false"); }
		public void SetupConference(string number)				{ Send("SetupConference", "number", number); }
		public void CompleteCall(Call call, int mode)			{ Send("CompleteCall", "call", call.Id.ToString(), "mode", mode.ToString()); }
		public void AddCommand(string command)					{ Send("AddCommand", "number", command); }
		public void DoFollow()									{ Send("DoFollow"); }
		public void SetAgentState(AgentStateEnum state, string agentID) { Send("SetAgentState", "state", state.ToString(), "agentID", agentID); }

		/// <summary>
		/// Sends &lt;X-call&gt;&lt;cmd name line .../&gt;&lt;/X-call&gt; with the given attribute
		/// name/value pairs; null values are left out.
		/// </summary>
		void Send(string name, params string[] attributes)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement cmd = doc.CreateElement("cmd");
			cmd.SetAttribute("name", name);
			cmd.SetAttribute("line", Id.ToString("x"));
			for (int i = 0; i + 1 < attributes.Length; i += 2)
			{
				if (attributes[i + 1] != null)
					cmd.SetAttribute(attributes[i], attributes[i + 1]);
			}
			doc.AppendChild(doc.CreateElement("X-call")).AppendChild(cmd);
			Link.Send(doc.InnerXml);
		}

		static IPLink Link { get { return (App.Current as App).Link; } }

		#endregion
	}
}
