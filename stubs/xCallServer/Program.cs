// Plain stand-in for xCall's telephone server (the real one commands the telephone system), so
// xCall can be run and tried without it. It speaks the wire format written at the top of
// src/xCall/Line.cs and keeps a plain model of lines and calls (Pbx.cs).
// Start: dotnet run --project stubs/xCallServer -- --port 1516
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace xCallServer
{
	class Client
	{
		public TcpClient Tcp;
		public string Login = "", User = "";
		public Line Line;

		// Each message goes out in ASCII, followed by a NUL byte.
		public void Send(string msg)
		{
			StringBuilder sb = new StringBuilder();
			foreach (Rune r in msg.EnumerateRunes())
				if (r.Value < 128)
					sb.Append((char)r.Value);
				else
					sb.Append("&#").Append(r.Value).Append(';');
			byte[] b = Encoding.ASCII.GetBytes(sb.Append('\0').ToString());
			try
			{
				Tcp.GetStream().Write(b, 0, b.Length);
			}
			catch (Exception e)
			{
				Console.WriteLine("{0}: {1}", Login, e.Message);
			}
		}
	}

	static class Program
	{
		const string Help = "Befehle: ring <Nebenstelle> <Nummer> [Name] | agent <Nebenstelle> | twin <Nebenstelle> <Nummer> | aastra <Nebenstelle> | chat <Text> | quit";
		static readonly string[] Fields = { "Name", "Firstname", "Street", "StrNbr", "Zip", "City", "Number" };
		public static readonly object Lock = new object();
		public static List<Client> Clients = new List<Client>();
		static List<string[]> _directory;

		static void Main(string[] args)
		{
			int port = 1516;
			for (int i = 0; i + 1 < args.Length; i++)
				if (args[i] == "--port")
					port = int.Parse(args[i + 1]);
			// directory.csv: Name;Firstname;Street;StrNbr;Zip;City;Number, with a header row
			_directory = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "directory.csv"))
				.Skip(1).Where(s => s.Trim() != "").Select(s => s.Split(';')).ToList();
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
			new Thread(() => Discovery(udp)) { IsBackground = true }.Start();
			// A plain device stand-in: the display of an Aastra phone, which xCall posts the caller to.
			TcpListener display = new TcpListener(IPAddress.Loopback, 80);
			try
			{
				display.Start();
				new Thread(() => Display(display)) { IsBackground = true }.Start();
			}
			catch (SocketException e)
			{
				Console.WriteLine("Aastra-Anzeige: Port 80 nicht offen ({0}), weiter ohne", e.Message);
			}
			Console.WriteLine("xCall-Server (Stellvertreter) auf 127.0.0.1:{0}. {1}", port, Help);
			new Thread(() =>
			{
				while (true)
				{
					Client c = new Client { Tcp = listener.AcceptTcpClient() };
					new Thread(() => Serve(c)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			string cmd;
			while ((cmd = Console.ReadLine()) != null)
			{
				if (cmd.Trim() == "quit")
					return;
				lock (Lock)
				{
					Typed(cmd.Trim());
					Pbx.Flush();
				}
			}
			Thread.Sleep(Timeout.Infinite);		// no standard input: run until killed
		}

		static void Typed(string s)
		{
			string[] p = s.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
			if (p.Length >= 3 && p[0] == "ring")
			{
				if (!Pbx.RingFromOutside(p[1], p[2], p.Length > 3 ? p[3] : ""))
					Console.WriteLine("Keine Nebenstelle {0}", p[1]);
			}
			else if (p.Length >= 2 && p[0] == "chat")
				Shout("Zentrale", s.Substring(5).Trim());
			else if (p.Length >= 2 && (p[0] == "agent" || p[0] == "aastra" || (p[0] == "twin" && p.Length >= 3)))
			{
				Line l = Pbx.Find(p[1]);
				if (l == null)
					Console.WriteLine("Keine Nebenstelle {0}", p[1]);
				else if (p[0] == "agent")
					l.Agent = true;
				else if (p[0] == "aastra")
					l.Aastra = true;
				else
					l.Twin = p[2];
				Pbx.Changed(l);
			}
			else if (s != "")
				Console.WriteLine(Help);
		}

		// Answers xCall's discovery probe "ABC" (AutoDiscoveryClient) with the server's address.
		static void Discovery(UdpClient udp)
		{
			while (true)
				try
				{
					IPEndPoint from = null;
					if (Encoding.ASCII.GetString(udp.Receive(ref from)) != "ABC")
						continue;
					udp.Send(Encoding.ASCII.GetBytes("ACK 127.0.0.1"), 13, from);
					Console.WriteLine("Suche von {0}: ACK 127.0.0.1", from);
				}
				catch (SocketException)		// on Windows, a reply that found nobody fails the next Receive
				{
				}
		}

		// Prints Title and Text of each POST (App.SetAastraDisplay: headers, then a body of
		// Content-Length characters "xml=<AastraIPPhoneTextScreen ...>").
		static void Display(TcpListener listener)
		{
			while (true)
				using (TcpClient t = listener.AcceptTcpClient())
					try
					{
						t.ReceiveTimeout = 5000;
						StreamReader r = new StreamReader(t.GetStream(), Encoding.Latin1);
						string h;
						int n = 0;
						while ((h = r.ReadLine()) != null && h != "")
							if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
								n = int.Parse(h.Substring(15));
						char[] b = new char[n];
						Match m = Regex.Match(new string(b, 0, r.ReadBlock(b, 0, n)), "<Title>(.*?)</Title>.*<Text>(.*?)</Text>", RegexOptions.Singleline);
						Console.WriteLine("Aastra-Anzeige: {0}: {1}", m.Groups[1].Value, m.Groups[2].Value);
					}
					catch (Exception e)
					{
						Console.WriteLine("Aastra-Anzeige: {0}", e.Message);
					}
		}

		static void Serve(Client c)
		{
			lock (Lock)
				Clients.Add(c);
			Console.WriteLine("Verbunden: {0}", c.Tcp.Client.RemoteEndPoint);
			try
			{
				StreamReader r = new StreamReader(c.Tcp.GetStream(), Encoding.Latin1);
				string s;
				while ((s = r.ReadLine()) != null)
				{
					lock (Lock)
					{
						try
						{
							Handle(c, s.Trim());
						}
						catch (Exception e)
						{
							Console.WriteLine("{0}: {1}", c.Login, e.Message);
						}
						Pbx.Flush();
					}
				}
			}
			catch (IOException)
			{
			}
			lock (Lock)
			{
				Clients.Remove(c);
				Pbx.Changed(c.Line);
				Pbx.Flush();
			}
			c.Tcp.Close();
			Console.WriteLine("Getrennt: {0}", c.Login);
		}

		static void Handle(Client c, string s)
		{
			Console.WriteLine("{0}> {1}", c.Login, s);
			if (s.StartsWith("Init "))
			{
				string[] p = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (p.Length < 2)
				{
					c.Send("unknown client");
					return;
				}
				c.Login = p[1];
				c.User = p.Length > 2 ? p[2] : p[1];
				c.Line = Pbx.LineOf(c.Login);
				c.Send(Msg(w =>
				{
					foreach (Line l in Pbx.Lines)
						Pbx.Write(w, l, c);
					w.WriteStartElement("settings");
					Attrs(w, "features", "0", "contactPath", "", "webserver", "", "accessToAbsences", "true");
					w.WriteEndElement();
					Pbx.WriteMissed(w, c.Line);
				}));
				foreach (Client o in Clients.Where(o => o != c && o.Line != null))
					o.Send(Msg(w => Pbx.Write(w, c.Line, o)));
			}
			else if (s == "X-Call?" && c.Line != null)
				c.Send(Msg(w => { foreach (Line l in Pbx.Lines) Pbx.Write(w, l, c); }));
			else if (s.StartsWith("<") && c.Line != null)
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(s);
				foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
				{
					switch (e.Name)
					{
					case "cmd":
						Pbx.Command(c, e);
						break;
					case "absence":
						Absence(c, e);
						break;
					case "chat":
						Chat(c, e);
						break;
					case "TwixRequest":
						Twix(c, e);
						break;
					}
				}
			}
		}

		static bool Same(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		// Sets or clears a line's absence. An element without attributes means nothing to set; an
		// Outlook appointment (id=) counts only while it runs.
		static void Absence(Client c, XmlElement e)
		{
			if (!e.HasAttributes)
				return;
			int id = 0;
			if (e.HasAttribute("line"))
				id = int.Parse(e.GetAttribute("line"), NumberStyles.HexNumber);
			Line l = Pbx.Lines.FirstOrDefault(o => (e.HasAttribute("user") && Same(o.Login, e.GetAttribute("user")))
				|| (e.HasAttribute("defaultUser") && Same(o.Login, e.GetAttribute("defaultUser"))) || o.Id == id) ?? c.Line;
			if (e.GetAttribute("present") == "true")
				l.Absence = "";
			else
			{
				string[] formats = { "d.M.yy H:mm", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss" };
				DateTime start, end;
				if (e.HasAttribute("id")
					&& DateTime.TryParseExact(e.GetAttribute("start"), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
					&& DateTime.TryParseExact(e.GetAttribute("end"), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out end)
					&& (DateTime.Now < start || DateTime.Now > end))
					return;
				string subj = Uri.UnescapeDataString(e.GetAttribute("subj"));
				l.Absence = subj != "" ? subj : "abwesend";
			}
			Pbx.Changed(l);
		}

		static string ChatXml(string sender, string text, bool shout, bool echo)
		{
			return Msg(w =>
			{
				w.WriteStartElement("chat");
				Attrs(w, "sender", Uri.EscapeDataString(sender), "text", Uri.EscapeDataString(text),
					"shout", shout ? "true" : "false", "echo", echo ? "true" : "false");
				w.WriteEndElement();
			});
		}

		static void Shout(string sender, string text)
		{
			foreach (Client o in Clients.Where(o => o.Line != null))
				o.Send(ChatXml(sender, text, true, false));
		}

		// To the receiver's client(s) and back to the sender as an echo; no receiver: a shout.
		static void Chat(Client c, XmlElement e)
		{
			string to = Uri.UnescapeDataString(e.GetAttribute("receiver"));
			string text = Uri.UnescapeDataString(e.GetAttribute("text"));
			if (to == "")
			{
				Shout(c.Login, text);
				return;
			}
			foreach (Client o in Clients.Where(o => o.Line != null && (Same(o.Login, to) || Same(o.User, to))))
				o.Send(ChatXml(c.Login, text, false, false));
			c.Send(ChatXml(c.Login, text, false, true));
		}

		// Searches the directory by the request's non-empty fields (substring, any case).
		static void Twix(Client c, XmlElement e)
		{
			List<string[]> hits = _directory.Where(d => Enumerable.Range(0, Fields.Length).All(i =>
			{
				string v = HttpUtility.UrlDecode(e.GetAttribute(Fields[i]), Encoding.Latin1).Trim();
				return v == "" || (i < d.Length && d[i].Contains(v, StringComparison.OrdinalIgnoreCase));
			})).ToList();
			c.Send(Msg(w =>
			{
				w.WriteStartElement("TwixResult");
				Attrs(w, "RequestID", e.GetAttribute("RequestID"), "Count", hits.Count.ToString("X"));
				foreach (string[] d in hits)
				{
					w.WriteStartElement("Contact");
					for (int i = 0; i < Fields.Length; i++)
						w.WriteAttributeString(Fields[i], i < d.Length ? d[i].Trim() : "");
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}));
		}

		// One <X-call> message with the children that body writes.
		public static string Msg(Action<XmlWriter> body)
		{
			StringBuilder sb = new StringBuilder();
			using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				w.WriteStartElement("X-call");
				body(w);
				w.WriteEndElement();
			}
			return sb.ToString();
		}

		public static void Attrs(XmlWriter w, params string[] pairs)
		{
			for (int i = 0; i + 1 < pairs.Length; i += 2)
				w.WriteAttributeString(pairs[i], pairs[i + 1]);
		}
	}
}
