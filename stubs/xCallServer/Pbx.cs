// The stand-in's telephone system: lines, and calls with their ends (one end per party).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace xCallServer
{
	class Line
	{
		public int Id;
		public string Login, Address, Absence = "", Twin = "", AgentState = "LoggedOut", AgentID = "";
		public bool Agent, Aastra;		// Aastra: an Aastra phone at 127.0.0.1 (its display: Program.Display)
		public List<Line> Callbacks = new List<Line>();	// lines waiting for this one to be free (CCBS)
		public List<End> Missed = new List<End>();			// unanswered while no client was connected

		public bool Online { get { return Program.Clients.Any(c => c.Line == this); } }
		public IEnumerable<End> Ends { get { return Pbx.Calls.SelectMany(c => c.Ends).Where(e => e.Line == this).ToList(); } }
		public End Slot(string s) { return Ends.FirstOrDefault(e => e.Slot == s); }
	}

	class Call
	{
		public bool Callback;		// rings the requester first, then the line it waited for
		public List<End> Ends = new List<End>();
	}

	// One party of a call: a line (in one of its slots) or an outside number. Number and Name
	// show the other party as this end sees it. Id is the call id its line sees; it stays the
	// same through transfer and conference.
	class End
	{
		public int Id;
		public Call Call;
		public Line Line;
		public string Slot = "main", State, Number = "", Name = "", OutNumber = "", OutName = "";
		public bool Inbound, Enquiry, Conf, Completed;
		public Line Target;			// the busy line, for a callback
		public DateTime Start = DateTime.Now;
		public string PartyNumber { get { return Line != null ? Line.Address : OutNumber; } }
		public string PartyName { get { return Line != null ? Line.Login : OutName; } }
	}

	static class Pbx
	{
		public const string DateFormat = "d.M.yyyy H:m:s";
		public static List<Line> Lines = new List<Line>();
		public static List<Call> Calls = new List<Call>();
		static HashSet<Line> _changed = new HashSet<Line>();
		static int _lastId;

		public static Line LineOf(string login)
		{
			Line l = Lines.FirstOrDefault(x => string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase));
			if (l == null)
				Lines.Add(l = new Line { Id = Lines.Count + 1, Login = login, Address = (201 + Lines.Count).ToString() });
			return l;
		}

		public static Line Find(string address)
		{
			return Lines.FirstOrDefault(l => l.Address == address);
		}

		public static void Changed(Line l)
		{
			if (l != null)
				_changed.Add(l);
		}

		static void Later(int ms, Action a)
		{
			Task.Delay(ms).ContinueWith(t => { lock (Program.Lock) { a(); Flush(); } });
		}

		// Sends every changed line to every client, after starting callbacks whose line became free.
		public static void Flush()
		{
			foreach (Line t in Lines.Where(x => x.Callbacks.Count > 0 && !x.Ends.Any()))
			{
				Line r = t.Callbacks[0];
				if (r.Ends.Any())
					continue;
				t.Callbacks.RemoveAt(0);
				Call c = NewCall();
				c.Callback = true;
				Ring(c, r, "main", t.Address, t.Login);
			}
			if (_changed.Count == 0)
				return;
			foreach (Client cl in Program.Clients.Where(x => x.Line != null))
				cl.Send(Program.Msg(w => { foreach (Line l in _changed) Write(w, l, cl); }));
			_changed.Clear();
		}

		static Call NewCall()
		{
			Call c = new Call();
			Calls.Add(c);
			return c;
		}

		static End Add(Call c, Line l, string slot, string state)
		{
			End e = new End { Id = ++_lastId, Call = c, Line = l, Slot = slot, State = state };
			c.Ends.Add(e);
			Changed(l);
			return e;
		}

		// Where a call to the line can ring: main when free, enq as call waiting, null when busy.
		static string FreeSlot(Line t)
		{
			End m = t.Slot("main");
			if (m == null && t.Slot("conf") == null)
				return "main";
			if (m != null && t.Slot("enq") == null && (m.State == "CONNECTED" || m.State == "ONHOLD"))
				return "enq";
			return null;
		}

		static void Ring(Call c, Line t, string slot, string number, string name)
		{
			End e = Add(c, t, slot, "OFFERING");
			e.Inbound = true;
			e.Number = number;
			e.Name = name;
			Later(20000, () => { if (e.State == "OFFERING" && e.Call != null) Drop(e); });
		}

		// Calls number from end a: another line rings (or is busy), any other number is an outside
		// party that answers after 3 seconds.
		static void Connect(End a, string number)
		{
			a.State = "RINGBACK";
			a.Number = number;
			a.Name = "";
			Changed(a.Line);
			Line t = Find(number);
			if (t == null)
			{
				End o = Add(a.Call, null, "", "OFFERING");
				o.OutNumber = number;
				o.Number = a.PartyNumber;
				o.Name = a.PartyName;
				Later(3000, () => { if (o.State == "OFFERING" && o.Call != null) Answer(o); });
				return;
			}
			a.Name = t.Login;
			string slot = FreeSlot(t);
			if (slot == null)
			{
				a.State = "BUSY";
				a.Target = t;
			}
			else
				Ring(a.Call, t, slot, a.PartyNumber, a.PartyName);
		}

		public static bool RingFromOutside(string extension, string number, string name)
		{
			Line t = Find(extension);
			if (t == null)
				return false;
			string slot = FreeSlot(t);
			if (slot == null)
			{
				Console.WriteLine("{0} ist besetzt", extension);
				return true;
			}
			Call c = NewCall();
			End o = Add(c, null, "", "RINGBACK");
			o.OutNumber = number;
			o.OutName = name;
			o.Number = t.Address;
			o.Name = t.Login;
			Ring(c, t, slot, number, name);
			return true;
		}

		static void Answer(End e)
		{
			Call c = e.Call;
			if (c.Callback)
			{
				// The requester took the callback: now the line it waited for is called.
				c.Callback = false;
				e.Inbound = false;
				Connect(e, e.Number);
				return;
			}
			if (e.State == "PARKED")
			{
				if (e.Line.Slot("main") != null)
					return;
				e.Slot = "main";
				e.State = "CONNECTED";
				Changed(e.Line);
				return;
			}
			if (e.State != "OFFERING")
				return;
			// Taking a waiting call holds the current one.
			End m = e.Line == null ? null : e.Line.Slot("main");
			if (e.Slot == "enq" && m != null && m.State == "CONNECTED")
				SetState(m, "ONHOLD");
			foreach (End x in c.Ends)
			{
				x.State = "CONNECTED";
				Changed(x.Line);
			}
		}

		// Takes end e out of its call; the last remaining party of a plain call goes too.
		static void Drop(End e)
		{
			Call c = e.Call;
			Remove(e);
			if (c.Ends.Count == 2 && c.Ends.All(x => x.State == "CONFERENCED"))
			{
				// a conference of two is a plain call again
				End a = c.Ends[0], b = c.Ends[1];
				foreach (End x in c.Ends)
				{
					x.State = "CONNECTED";
					if (x.Line != null && x.Slot == "conf")
						x.Slot = x.Line.Slot("main") == null ? "main" : "enq";
					Changed(x.Line);
				}
				a.Number = b.PartyNumber; a.Name = b.PartyName;
				b.Number = a.PartyNumber; b.Name = a.PartyName;
			}
			else if (c.Ends.Count < 2)
			{
				foreach (End x in c.Ends.ToList())
					Remove(x);
				Calls.Remove(c);
			}
		}

		static void Remove(End e)
		{
			e.Call.Ends.Remove(e);
			if (e.Call.Ends.Count == 0)
				Calls.Remove(e.Call);
			if (e.State == "OFFERING" && !e.Call.Callback && e.Line != null && !e.Line.Online)
				e.Line.Missed.Add(e);
			e.Call = null;
			if (e.Line == null)
				return;
			Changed(e.Line);
			End q = e.Line.Slot("enq");
			if (e.Slot == "main" && q != null)
				q.Slot = "main";
		}

		static void SetState(End e, string state)
		{
			e.State = state;
			foreach (End x in e.Call.Ends)
				Changed(x.Line);
		}

		static void MakeCall(Line l, string number, string slot, bool enquiry, bool conf)
		{
			End a = Add(NewCall(), l, slot, "DIALING");
			a.Enquiry = enquiry;
			a.Conf = conf;
			Connect(a, number);
		}

		static void SetupTransfer(Line l, string number, bool conf)
		{
			End m = l.Slot("main");
			if (m == null || l.Slot("enq") != null || (m.State != "CONNECTED" && m.State != "ONHOLD"))
				return;
			if (m.State == "CONNECTED")
				SetState(m, "ONHOLD");
			MakeCall(l, number, "enq", true, conf);
		}

		static void CompleteTransfer(Line l, bool conference)
		{
			End m = l.Slot("main"), q = l.Slot("enq");
			if (m == null || q == null)
				return;
			End x = m.Call.Ends.FirstOrDefault(o => o != m), y = q.Call.Ends.FirstOrDefault(o => o != q);
			if (x == null || y == null || (conference && y.State != "CONNECTED"))
				return;
			// the enquiry party moves over into the held call
			Call c = m.Call, cq = q.Call;
			Remove(q);
			cq.Ends.Remove(y);
			Calls.Remove(cq);
			y.Call = c;
			c.Ends.Add(y);
			if (conference)
			{
				foreach (End o in c.Ends)
				{
					o.State = "CONFERENCED";
					if (o.Line != null)
						o.Slot = "conf";
					o.Number = "";
					o.Name = "Konferenz";
					Changed(o.Line);
				}
				return;
			}
			Remove(m);
			x.Number = y.PartyNumber; x.Name = y.PartyName;
			y.Number = x.PartyNumber; y.Name = x.PartyName;
			if (y.State == "OFFERING")
				x.State = "RINGBACK";
			else
				x.State = y.State = "CONNECTED";
			Changed(x.Line);
			Changed(y.Line);
		}

		static void SwapHold(Line l)
		{
			End m = l.Slot("main"), q = l.Slot("enq");
			if (m == null || q == null)
				return;
			if (m.State == "ONHOLD" && q.State == "CONNECTED")
			{
				SetState(q, "ONHOLD");
				SetState(m, "CONNECTED");
			}
			else if (m.State == "CONNECTED" && q.State == "ONHOLD")
			{
				SetState(m, "ONHOLD");
				SetState(q, "CONNECTED");
			}
		}

		static void PickUp(Line l, string address)
		{
			Line r = Find(address);
			End e = r == null ? null : r.Ends.FirstOrDefault(o => o.State == "OFFERING" && !o.Call.Callback);
			if (e == null || r == l || l.Slot("main") != null)
				return;
			Changed(r);
			e.Line = l;
			e.Slot = "main";
			foreach (End o in e.Call.Ends.Where(o => o != e))
			{
				o.Number = l.Address;
				o.Name = l.Login;
			}
			Answer(e);
		}

		public static void Command(Client cl, XmlElement x)
		{
			int id;
			Line l = int.TryParse(x.GetAttribute("line"), NumberStyles.HexNumber, null, out id) ? Lines.FirstOrDefault(o => o.Id == id) : null;
			l = l ?? cl.Line;
			if (l == null)
				return;
			string number = x.GetAttribute("number");
			End e = l.Ends.FirstOrDefault(o => o.Id.ToString() == x.GetAttribute("call")) ?? l.Slot("main");
			switch (x.GetAttribute("name"))
			{
			case "MakeCall":
				if (l.Slot("main") == null && l.Slot("conf") == null)
					MakeCall(l, number, "main", false, false);
				break;
			case "SetupTransfer":
				SetupTransfer(l, number, false);
				break;
			case "SetupConference":
				SetupTransfer(l, number, true);
				break;
			case "CompleteTransfer":
				CompleteTransfer(l, x.GetAttribute("conference") == "true");
				break;
			case "SwapHold":
				SwapHold(l);
				break;
			case "PickUp":
				PickUp(l, number);
				break;
			case "DoFollow":
				l.Twin = "";
				Changed(l);
				break;
			case "SetAgentState":
				l.Agent = true;
				l.AgentState = x.GetAttribute("state");
				l.AgentID = x.GetAttribute("agentID");
				Changed(l);
				break;
			case "AddCommand":
				Console.WriteLine("AddCommand {0} from {1}", number, l.Address);
				break;
			}
			if (e == null)
				return;
			switch (x.GetAttribute("name"))
			{
			case "Dial":
				e.Number += number;
				foreach (End o in e.Call.Ends.Where(o => o != e && o.Line == null))
					o.OutNumber += number;
				Changed(l);
				break;
			case "Answer":
				Answer(e);
				break;
			case "Drop":
				Drop(e);
				break;
			case "Hold":
				if (e.State == "CONNECTED")
					SetState(e, "ONHOLD");
				break;
			case "UnHold":
				if (e.State == "ONHOLD")
					SetState(e, "CONNECTED");
				break;
			case "Park":
				string slot = Enumerable.Range(0, 5).Select(i => "queue" + i).FirstOrDefault(s => l.Slot(s) == null);
				if (slot == null || e.State != "CONNECTED")
					break;
				End q = e.Slot == "main" ? l.Slot("enq") : null;
				e.Slot = slot;
				if (q != null)
					q.Slot = "main";
				SetState(e, "PARKED");
				break;
			case "CompleteCall":
				if (x.GetAttribute("mode") == "2" && e.State == "BUSY" && e.Target != null)
				{
					if (!e.Target.Callbacks.Contains(l))
						e.Target.Callbacks.Add(l);
					e.Completed = true;
					Changed(l);
				}
				break;
			}
		}

		static string TermState(Line l)
		{
			End m = l.Slot("main"), q = l.Slot("enq");
			if (l.Slot("conf") != null)
				return "Conferenced";
			if (m == null)
				return l.Ends.Any() ? "QueueCall" : "Idle";
			if (q != null)
			{
				if (q.State == "OFFERING")
					return "CallWaiting";
				return Base(q.State) + (q.Conf ? "CC" : "EC");
			}
			if (m.State == "CONNECTED" && m.Call.Ends.Any(o => o.State == "ONHOLD" || o.State == "PARKED"))
				return "Held";
			switch (m.State)
			{
			case "OFFERING": return "Offering";
			case "ONHOLD": return "OnHold";
			case "CONFERENCED": return "Conferenced";
			default: return Base(m.State);
			}
		}

		static string Base(string callState)
		{
			switch (callState)
			{
			case "DIALING": return "Dialing";
			case "RINGBACK": return "Ringback";
			case "BUSY": return "Busy";
			default: return "Connected";
			}
		}

		static string B(bool b)
		{
			return b ? "true" : "false";
		}

		// One <line> with its calls; main="true" only for the receiving client's own line.
		public static void Write(XmlWriter w, Line l, Client cl)
		{
			w.WriteStartElement("line");
			Program.Attrs(w, "id", l.Id.ToString("x"), "main", B(cl.Line == l), "name", l.Login, "address", l.Address,
				"user", l.Online ? l.Login : "", "defaultUser", l.Login, "absence", l.Absence, "twin", l.Twin,
				"agent", B(l.Agent), "agentState", l.AgentState, "agentID", l.AgentID, "pbx", l.Aastra ? "Aastra" : "Others",
				"phoneIP", l.Aastra ? "127.0.0.1" : "", "accessCode", "0", "state", TermState(l));
			foreach (End e in l.Ends)
			{
				bool ccbs = e.State == "BUSY" && e.Target != null;
				w.WriteStartElement("call");
				Program.Attrs(w, "slot", e.Slot, "id", e.Id.ToString(), "state", e.State, "inbound", B(e.Inbound),
					"enquiry", B(e.Enquiry), "ug", "false", "completed", B(e.Completed), "features", ccbs ? "10" : "0",
					"features2", ccbs ? "8" : "0", "number", e.Number, "name", e.Name, "charge", "", "redir", "",
					"start", e.Start.ToString(DateFormat, CultureInfo.InvariantCulture));
				w.WriteEndElement();
			}
			w.WriteEndElement();
		}

		public static void WriteMissed(XmlWriter w, Line l)
		{
			if (l.Missed.Count == 0)
				return;
			w.WriteStartElement("missedcalls");
			foreach (End e in l.Missed)
			{
				w.WriteStartElement("call");
				Program.Attrs(w, "NAME", e.Name, "MAINNUMBER", e.Number, "DURATION", "0",
					"START", e.Start.ToString(DateFormat, CultureInfo.InvariantCulture), "ISINBOUND", "true",
					"WASCONNECTED", "false", "WASUGANSWERED", "false");
				w.WriteEndElement();
			}
			w.WriteEndElement();
			l.Missed.Clear();
		}
	}
}
