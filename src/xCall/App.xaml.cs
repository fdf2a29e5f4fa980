/*
 * Runs the WPF client of a telephony system. On startup it checks for a single instance, loads
 * settings, connects through IPLink to a server on port 1516 and builds the main bar, busy
 * indicator, journal and chat windows plus a tray icon. Server messages reach OnData, are queued
 * to the dispatcher and parsed in ProcessData, which updates MainLine and passes changes to
 * OnChanges and the per-call handlers that journal calls, pop up windows and launch helpers.
 * Buttons, the tray menu, a global hotkey, and dialthis.txt written by a second instance all lead
 * to MakeCall or Line commands. Settings live in SettingsDlg.S: they are read at start, and
 * StoreWindowSettings and OnShutdown write them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Net;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Windows.Forms;
using System.Drawing;
using System.Web;

namespace xCall
{
	public partial class App : System.Windows.Application, IPObserver
	{
		private const int WM_COPY = 769;

		public string Version = "";
		private int _features = 0;
		/// <summary>
		/// Unpacks the server's feature mask into the license flags of SettingsDlg.S, one bit per
		/// flag; the bit with value 8 is not read. Example: a features attribute of "25" parses as
		/// hex 0x25 = 37 = 32+4+1, so QueueLicensed, TwixtelLicensed and OutlookLicensed become
		/// true and the other four false.
		/// </summary>
		private int Features
		{
			get { return _features; }
			set
			{
				SettingsDlg.S.OutlookLicensed	= (value & 1) == 1;
				SettingsDlg.S.StarterLicensed	= (value & 2) == 2;
				SettingsDlg.S.TwixtelLicensed	= (value & 4) == 4;
				SettingsDlg.S.ExcelLicensed		= (value & 16) == 16;
				SettingsDlg.S.QueueLicensed		= (value & 32) == 32;
				SettingsDlg.S.AbsencesLicensed	= (value & 64) == 64;
				SettingsDlg.S.ODBCLicensed		= (value & 128) == 128;
			}
		}

		/// <summary>
		/// Base title, set by OnChanges and on link loss; SetTitle falls back to it and sets it to
		/// xCall when it is empty.
		/// </summary>
		public string DefaultTitle { get; set; }

		/// <summary>
		/// Set in ProcessData from the line element marked IsMain; it stays null until the server
		/// sends one, which is why many handlers check it first.
		/// </summary>
		public Line MainLine { get; set; }

		private IPLink _link;
		/// <summary>
		/// Created by the first ConnectToServer call and reused for every reconnect.
		/// </summary>
		public IPLink Link
		{
			get { return _link; }
		}

		/// <summary>
		/// CreateWindows and LoadXAML replace these four windows. ShowApp returns early while
		/// mainDlg is null; the other handlers use it directly, so they rely on CreateWindows
		/// having run.
		/// </summary>
		public xCallDlg mainDlg = null;
		public BusyIndicator BI = null;
		public DialogJournal Journal = null;
		public DialogChat Chat = null;
		/// <summary>
		/// Set by OnChanges when the line leaves Idle and by a hotkey drop; OnButtonDrop clears it.
		/// When the line returns to Idle with it set, OnChanges may minimise the bar.
		/// </summary>
		private bool _autoClose = false;

		/// <summary>
		/// Armed by ProcessData when the link drops. ReconnectTimer restarts it only while
		/// reconnect attempts return 0.
		/// </summary>
		private DispatcherTimer _reconnectTimer = new DispatcherTimer();
		/// <summary>
		/// Started by Start when the stored server cannot be reached; it shuts the app down after
		/// 10 seconds unless BalloonTipClicked stops it first.
		/// </summary>
		private DispatcherTimer _shutDowntimer = new DispatcherTimer();
		/// <summary>
		/// Named mutex taken by the first instance in CheckOnlyInstance and held in this static
		/// field.
		/// </summary>
		private static System.Threading.Mutex SingleMutex;
		private NotifyIcon		_notifyIcon = new NotifyIcon();
		/// <summary>
		/// Counts the asynchronous contact loads started by InitModules; MissedCallsThread waits
		/// for it to reach zero before it resolves names.
		/// </summary>
		private int _modulesPendingInit = 0;
		/// <summary>
		/// A second IPLink, created with no observer the first time SetAastraDisplay needs it, and
		/// used to post text to a phone's own IP address.
		/// </summary>
		private IPLink _aastraLink;

		/// <summary>
		/// Remembers which action the OK button completes. The call, transfer and conference
		/// buttons and CheckForKST set it; OnButtonOK resets it, and so does the main call going
		/// idle.
		/// </summary>
		private  Behaviour.FeatureEnum _wantedFeature	= Behaviour.FeatureEnum.None;

		public Behaviour.FeatureEnum WantedFeature
		{
			get { return _wantedFeature; }
			set { _wantedFeature = value; }
		}

		/// <summary>
		/// Pointer position captured by OnOffering; HasMouseMoved compares against it to decide
		/// whether a missed call gets a note.
		/// </summary>
		System.Drawing.Point _lastMousePoint;
		private string _lastMessage = null;
		private SystemHotkey _hotkey	= null;
		/// <summary>
		/// True until the first settings element is processed, so the presence macro and the
		/// command-line number run once per process, not on each reconnect.
		/// </summary>
		private bool _startsFirstTime	= true;
		private DialogTwix twixDialog	= null;
		private bool _isShuttingDown	= false;

		private string IPAddress { get; set; }

		[DllImport("user32.dll", SetLastError=false)]
		private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, uint dwExtraInfo);

		[DllImport("kernel32.dll")]
		public static extern bool Beep(int Frequency, int Duration);

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int msg, int lparam, int wparam);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("user32.dll")]
		private static extern bool GetGUIThreadInfo(uint idThread, out GUITHREADINFO lpgui);

		/// <summary>
		/// Managed layout for GetGUIThreadInfo; cbSize must hold the struct size before the call.
		/// </summary>
		public struct GUITHREADINFO
		{
			public int cbSize;
			public int flags;
			public IntPtr hwndActive;
			public IntPtr hwndFocus;
			public IntPtr hwndCapture;
			public IntPtr hwndMenuOwner;
			public IntPtr hwndMoveSize;
			public IntPtr hwndCaret;
			public System.Drawing.Rectangle rcCaret;
		}

		/// <summary>
		/// Counterpart to the increments in InitModules; once the count is back to zero,
		/// MissedCallsThread stops waiting.
		/// </summary>
		public void DecreaseModuleCount()
		{
			_modulesPendingInit--;
		}

		/// <summary>
		/// Startup handler, and the order of its steps matters. The instance check comes before
		/// logging, so a second instance exits as soon as it has handed over its arguments.
		/// Settings load before anything reads SettingsDlg.S, and the windows exist before the tray
		/// icon or the connection can touch them. The hotkey, notes and autodial are set up only
		/// after the connection attempts.
		/// </summary>
		private void Start(object sender, StartupEventArgs e)
		{
			// set defaults, no matter what language is selected
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
		
			// Command-line options are parsed first, because CheckOnlyInstance reads
			// CommandLine.MultipleInstances.
			CommandLine.Init();
			if (!CheckOnlyInstance())
   			{
				// With exit code 1 the Exit handler skips OnShutdown, so a second instance never
				// saves settings or sends the absence macro.
				Shutdown(1);
				return;
			}
		
    		Assembly assembly = Assembly.GetExecutingAssembly();
    		FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
    		// ProductVersion of the assembly file; it appears in the log, in the tray tooltip and
    		// in SetTitle.
    		Version = fvi.ProductVersion;

			Log.Init(CommandLine.debugFile);
			Log.W("xCall {0} starting", Version);
			Log.W("-----------------------");

			// wait till settings become valid
			SettingsDlg.Load();

			// determine own IP address
			string hostName = Dns.GetHostName();
			System.Net.IPAddress[] ips = Dns.GetHostAddresses(hostName);
			// Uses the first address the resolver returns for this host name, IPv4 or IPv6
			// depending on that order.
			IPAddress = ips[0].ToString();

			// register for the necessary protocol handlers
			if (!SettingsDlg.S.GetNamedProperty("DontUseCallto"))
			{
				// Registration is per user and repeats at every start; the named properties
				// DontUseCallto and DontUseTel turn it off.
				RegisterProtocol("callto");
			}
			if (!SettingsDlg.S.GetNamedProperty("DontUseTel"))
			{
				RegisterProtocol("tel");
			}

			// Create new windows
			CreateWindows();

			// create notify icon
			_notifyIcon.Text	= "xCall " + Version;
			// Loads the manifest resource favicon.ico, scoped to the namespace of the App type.
			_notifyIcon.Icon	= new Icon(this.GetType(), "favicon.ico");
			_notifyIcon.Visible = true;
			_notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(_notifyIcon_MouseClick);
			System.Windows.Forms.ContextMenu menu	= new System.Windows.Forms.ContextMenu();
			// The menu starts empty; ContextMenu_Popup fills it each time it opens.
			menu.Popup			+= new EventHandler(ContextMenu_Popup);
			_notifyIcon.ContextMenu = menu;
			AutoDiscoveryClient discover = new AutoDiscoveryClient();
			// Asks AutoDiscoveryClient for a server on port 1516, the same port ConnectToServer
			// uses; a server found this way replaces the stored one.
			string server = discover.FindServer(1516);
			bool isValidIP = false;
			if (string.IsNullOrEmpty(server))
			{
				if (!string.IsNullOrEmpty(SettingsDlg.S.Server))
				{
					// No server was discovered but one is stored, so one attempt is made without
					// prompts. A result of 0 means it failed: the app shows a balloon, tags the
					// icon with the settings so a click opens them, and shuts down after 10
					// seconds. Any other result counts as connected and skips the retry loop.
					if (ConnectToServer(true)==0)
					{
						_notifyIcon.ShowBalloonTip(10000, "xCall", "Der xCall Server konnte nicht gefunden werden", ToolTipIcon.Error);
						_notifyIcon.Tag = SettingsDlg.S;
						_notifyIcon.BalloonTipClicked += new System.EventHandler(BalloonTipClicked);
						_shutDowntimer.Interval = new TimeSpan(0, 0, 0, 10);
						_shutDowntimer.Tick += new EventHandler(ShutDowntimer);
						_shutDowntimer.Start();
						return;
					}
					else
					{
						isValidIP = true;
					}
				}
			}
			else
			{
				SettingsDlg.S.Server = server;
			}
			if (!isValidIP)
			{
				// A discovered or missing server goes through prompting attempts.
				// ConnectToServer(false) returns 0 whenever another try is wanted, so the loop
				// ends on 1 (Init sent) or on -1 (Shutdown already requested).
				while (ConnectToServer(false) == 0)
				{
				}
			}
			_hotkey = new SystemHotkey();

			// Turns the stored Hotkey text into a Keys value, which is then passed to
			// RegisterHotkey as a 16-bit code.
			KeysConverter conv	= new KeysConverter();
			object o			= conv.ConvertFromString(SettingsDlg.S.Hotkey);
			int modifier		= 0;

			// Hotkey2 picks the modifier value: 0 gives 2, 1 gives 3 and 2 gives 8; any other
			// value leaves 0.
			switch (SettingsDlg.S.Hotkey2)
			{
			case 0:
				modifier = 2;
				break;
			case 1:
				modifier = 3;
				break;
			case 2:
				modifier = 8;
				break;
			}

			// HotkeyBehaviour 0 means no global hotkey; 1 and 2 choose what hotkey_Pressed does.
			if (SettingsDlg.S.HotkeyBehaviour > 0)
			{
				if (_hotkey.RegisterHotkey(Convert.ToInt16(o), modifier))
				{
					_hotkey.Pressed += new EventHandler(hotkey_Pressed);
				}
				else
				{
					System.Windows.MessageBox.Show("Hotkey konnte nicht registriert werden.");
				}
			}

			//	Read Notes from settings file
			int j = 0;
			// Restores saved notes. The test after each add breaks once the note at index 10 is
			// added, so at most 11 notes appear.
			foreach (DialogNote.NoteData note in SettingsDlg.S.Notes)
			{
				DialogNote.AddNote(note);
				if (j++ == 10)
				{
					break;
				}
			}

			if (!string.IsNullOrEmpty(CommandLine.autoDial))
			{
				// Autodial runs on its own thread for the rest of the process; see AutodialThread.
				Thread t = new Thread(new ParameterizedThreadStart(AutodialThread));
				t.Start();
			}

			// register for PowerChanged 
			SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
			// After an unlock, SessionSwitch redraws the notes; after resume, PowerModeChanged
			// re-queries the server over the existing link.
			SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
		}
		private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			// Only an unlock is handled, and the one-second wait comes before DialogNote.Redraw.
			if (e.Reason == SessionSwitchReason.SessionUnlock)
			{
				Thread.Sleep(1000);
				DialogNote.Redraw();
			}
		}

		private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			Log.W("SystemEvents_PowerModeChanged: {0}", e.ToString());
			if (e.Mode == PowerModes.Resume)
			{
				// Sends X-Call? over the current link without reconnecting first.
				Link.Send("X-Call?");
			}
		}

		/// <summary>
		/// The button index comes from the event's btn value, and a null QueueCall result does
		/// nothing. An offering or parked queue call is answered; a queue call already CONNECTED
		/// parks the current main call instead.
		/// </summary>
		private void OnButtonQueue(object sender, DictionaryEventArgs e)
		{
			int btn = short.Parse(e.GetValue("btn"));
			Call aCall = MainLine.QueueCall(btn);

			if (aCall != null)
			{
				if (aCall.State == CallStateEnum.OFFERING ||
					aCall.State == CallStateEnum.PARKED)
				{
					MainLine.Answer(aCall);
				}
				if (aCall.State == CallStateEnum.CONNECTED)
				{
					MainLine.Park(MainLine.MainCall);
				}
			}
		}

		/// <summary>
		/// Hides all four windows when the main window is active. Otherwise it shows the main
		/// window and whichever side windows are marked visible, then activates it.
		/// </summary>
		public void ToggleShowApp()
		{
			if (mainDlg.IsActive)
			{
				mainDlg.Hide();
				BI.Hide();
				Journal.Hide();
				Chat.Hide();

			}
			else
			{
				mainDlg.Show();
				if (SettingsDlg.S.BIVisible)	BI.Show();
				if (SettingsDlg.S.JournalVisible) Journal.Show();
				if (SettingsDlg.S.ChatVisible)	Chat.Show();
				mainDlg.Activate();
			}
		}
		/// <summary>
		/// With show=true it restores the bar and may raise the windows topmost, depending on
		/// PopupBehaviour: 0 or force always pops up, 2 pops up only while the line is Connected,
		/// Dialing or Ringback, and any other value never does (OnOffering shows a balloon for 1
		/// and 2). With show=false it switches the bar to the button view and hides it.
		/// </summary>
		public void ShowApp(
					bool	show,
					bool	activate,
					bool	force)
		{
			if (mainDlg == null)
			{
				return; // waiting for asynch xCall startup
			}
			if (show)
			{
				// Restoring WindowState is queued at background priority, so it takes effect after
				// the Show calls below.
				Action a = () =>
							{
								mainDlg.WindowState = WindowState.Normal;
							};
				System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, a);

				if (	SettingsDlg.S.PopupBehaviour == 0			// always popup
					||	force										// normal hotkey pressed
					)
				{
					mainDlg.ShowActivated = activate;
					mainDlg.Show();
					mainDlg.Topmost = true;
					if (activate)
						mainDlg.Activate();
					if (SettingsDlg.S.BIVisible)
					{
						BI.Show();
						BI.Topmost = true;
					}
					if (SettingsDlg.S.JournalVisible)
					{
						Journal.Show();
						Journal.Topmost = true;
					}
					if (SettingsDlg.S.ChatVisible)
					{
						Chat.Show();
						Chat.Topmost = true;
					}
				}
				else if (	SettingsDlg.S.PopupBehaviour==2			// only with call
						&&	MainLine != null
						&& (	MainLine.State == Line.TermStateEnum.Connected
							||	MainLine.State == Line.TermStateEnum.Dialing
							||	MainLine.State == Line.TermStateEnum.Ringback
							)
						)
				{
					mainDlg.ShowActivated = activate;
					mainDlg.Show();
					mainDlg.Topmost = true;
					if (activate)
						mainDlg.Activate();
					if (SettingsDlg.S.BIVisible)
					{
						BI.Show();
						BI.Topmost = true;
					}
					if (SettingsDlg.S.JournalVisible)
					{
						Journal.Show();
						Journal.Topmost = true;
					}
					if (SettingsDlg.S.ChatVisible)
					{
						Chat.Show();
						Chat.Topmost = true;
					}
				}
			}
			else
			{
				// A pinned busy indicator stays on screen, and the chat window is not hidden here.
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.Buttons);
				mainDlg.Hide();
				if (!SettingsDlg.S.BIPinned)
				{
					BI.Hide();
				}
				Journal.Hide();
			}
		}

		/// <summary>
		/// Called when the application is activated; it shows without activating and without force,
		/// so PopupBehaviour still decides.
		/// </summary>
		public void ActivateApp()
		{
			ShowApp(true, false, false);
		}

		/// <summary>
		/// While the main call is not IDLE the windows keep their topmost flag and only a log line
		/// is written. Otherwise the journal, the chat and an unpinned busy indicator lose topmost;
		/// the main window's own flag is left unchanged.
		/// </summary>
		public void DeactivateApp()
		{
			if (	MainLine			!= null
				&&	MainLine.MainCall	!= null
				&&	MainLine.MainCall.State != CallStateEnum.IDLE
				)
			{
				Log.W("Deactivating. Win is {0} topmost", mainDlg.Topmost ? "": "not");
			}
			else
			{
				if (Journal != null)
					Journal.Topmost = false;
				if (BI != null && !SettingsDlg.S.BIPinned)
					BI.Topmost	= false;
				if (Chat != null)
					Chat.Topmost = false;
			}
		}

		private void _notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// force=true pops up the windows whatever PopupBehaviour says.
				ShowApp(true, true, true);
			}
		}
		/// <summary>
		/// OnShutdown runs before Shutdown. The Exit handler calls it again for exit code 0, and
		/// the _isShuttingDown flag turns that second call into a no-op.
		/// </summary>
		private void menu_End(object sender, EventArgs e)
		{
			OnShutdown();
			Current.Shutdown();
		}

		private void menu_Settings(object sender, EventArgs e)
		{
			SettingsDlg.Display();
		}
		private void menu_About(object sender, EventArgs e)
		{
			DialogAbout d = new DialogAbout();
			d.ShowDialog();
		}
		/// <summary>
		/// Shows or hides the window and flips the stored visibility, which ShowApp, ToggleShowApp
		/// and the menu check mark all read.
		/// </summary>
		private void menu_BusyIndicator(object sender, EventArgs e)
		{
			if (SettingsDlg.S.BIVisible)
			{
				BI.Hide();
			}
			else
			{
				BI.Show();
			}
			SettingsDlg.S.BIVisible = !SettingsDlg.S.BIVisible;
		}
		/// <summary>
		/// Same toggle as menu_BusyIndicator, for the journal window.
		/// </summary>
		private void menu_Journal(object sender, EventArgs e)
		{
			if (SettingsDlg.S.JournalVisible)
			{
				Journal.Hide();
			}
			else
			{
				Journal.Show();
			}
			SettingsDlg.S.JournalVisible = !SettingsDlg.S.JournalVisible;
		}

		/// <summary>
		/// Same toggle as menu_BusyIndicator, for the chat window.
		/// </summary>
		private void menu_Chat(object sender, EventArgs e)
		{
			if (SettingsDlg.S.ChatVisible)
			{
				Chat.Hide();
			}
			else
			{
				Chat.Show();
			}
			SettingsDlg.S.ChatVisible = !SettingsDlg.S.ChatVisible;
		}

		private void menu_Absence(object sender, EventArgs e)
		{
			SetAbsence(MainLine);
		}

		private void menu_Agent(object sender, EventArgs e)
		{
			DialogAgent d = new DialogAgent(this.MainLine);
			d.Show();
		}
		/// <summary>
		/// Opens the server's call log in the default browser, with a search for the journal's
		/// highlighted item when there is one. A plus sign would be read as a space in a query
		/// string, so it is sent as %2B; nothing else in the search text is escaped.
		/// </summary>
		private void menu_Webserver(object sender, EventArgs e)
		{
			string url = "http://" + SettingsDlg.S.WebServer + "/calllog/";
			string searchitem = Journal.GetHighlighted();
			if (searchitem !=null)
			{
				url += "?search=" + searchitem;
			}
			url = url.Replace("+", "%2B");
			Process.Start(url);
		}

		/// <summary>
		/// Rebuilds the menu on every open, so check marks and conditional items match the current
		/// settings and line.
		/// </summary>
		private void ContextMenu_Popup(Object sender, EventArgs e)
		{
			System.Windows.Forms.ContextMenu contextMenu=sender as System.Windows.Forms.ContextMenu;
			contextMenu.MenuItems.Clear();
			PopulateMenu(contextMenu);
		}

		/// <summary>
		/// Items in order: the three window toggles; then absence (licensed and a line known), call
		/// log (web server set) and agent state (agent line); then a separator, settings, about and
		/// quit.
		/// </summary>
		private void PopulateMenu(System.Windows.Forms.ContextMenu menu)
		{
			System.Windows.Forms.MenuItem itemQuit	= new System.Windows.Forms.MenuItem();
			itemQuit.Text							= Strings.Quit;
			itemQuit.Click							+= new EventHandler(this.menu_End);

			System.Windows.Forms.MenuItem itemSettings	= new System.Windows.Forms.MenuItem(Strings.Settings);
			itemSettings.Click		+= new EventHandler(this.menu_Settings);

			System.Windows.Forms.MenuItem itemAbout	= new System.Windows.Forms.MenuItem(Strings.About);
			itemAbout.Click			+= new EventHandler(this.menu_About);

			System.Windows.Forms.MenuItem itemBI			= new System.Windows.Forms.MenuItem(Strings.BusyIndicator);
			itemBI.Checked			= SettingsDlg.S.BIVisible;
			itemBI.Click			+= new EventHandler(this.menu_BusyIndicator);
			itemBI.Name				= Strings.BusyIndicator;

			System.Windows.Forms.MenuItem itemJournal	= new System.Windows.Forms.MenuItem(Strings.Journal);
			itemJournal.Checked		= SettingsDlg.S.JournalVisible;
			itemJournal.Click		+= new EventHandler(this.menu_Journal);
			itemJournal.Name		= Strings.Journal;

			System.Windows.Forms.MenuItem itemChat		= new System.Windows.Forms.MenuItem(Strings.Chat);
			itemChat.Checked		= SettingsDlg.S.ChatVisible;
			itemChat.Click			+= new EventHandler(this.menu_Chat);
			itemChat.Name			= Strings.Chat;

			menu.MenuItems.Add(itemBI);
			menu.MenuItems.Add(itemJournal);
			menu.MenuItems.Add(itemChat);
			if (SettingsDlg.S.AbsencesLicensed && MainLine != null)
			{
				System.Windows.Forms.MenuItem itemAbsence	= new System.Windows.Forms.MenuItem(Strings.Absence);
				// Checked while the line has an absence text; clicking then ends the absence
				// through SetAbsence.
				itemAbsence.Checked		= !string.IsNullOrEmpty(MainLine.Absence);
				itemAbsence.Click		+= new EventHandler(this.menu_Absence);
				itemAbsence.Name		= Strings.Absence;
				menu.MenuItems.Add(itemAbsence);
			}
			if (!string.IsNullOrEmpty(SettingsDlg.S.WebServer))
			{
				System.Windows.Forms.MenuItem itemWebserver	= new System.Windows.Forms.MenuItem(Strings.OpenLog);
				itemWebserver.Click		+= new EventHandler(this.menu_Webserver);
				itemWebserver.Name		= Strings.OpenLog;
				menu.MenuItems.Add(itemWebserver);
			}
			if (MainLine != null)
			{
				if (MainLine.IsAgent)
				{
					System.Windows.Forms.MenuItem itemAgent = new System.Windows.Forms.MenuItem(Strings.AgentState);
					itemAgent.Click += new EventHandler(this.menu_Agent);
					itemAgent.Name = Strings.AgentState;
					menu.MenuItems.Add(itemAgent);
				}
			}
			menu.MenuItems.Add("-");
			menu.MenuItems.Add(itemSettings);
			menu.MenuItems.Add(itemAbout);
			menu.MenuItems.Add(itemQuit);

		}
		/// <summary>
		/// Copies window geometry into SettingsDlg.S, truncating doubles to int; saving to disk is
		/// left to SettingsDlg.Save in OnShutdown. CreateWindows calls this first, so recreated
		/// windows reuse the current positions.
		/// </summary>
		private void StoreWindowSettings()
		{
			//BI
			if (BI != null)
			{
				SettingsDlg.S.BIWidth	= (int)BI.Width;
				SettingsDlg.S.BIHeight	= (int)BI.Height;
				SettingsDlg.S.BITop		= (int)BI.Top;
				SettingsDlg.S.BILeft	= (int)BI.Left;
			}

			//Journal
			if (Journal != null)
			{
				SettingsDlg.S.JournalWidth	= (int)Journal.Width;
				SettingsDlg.S.JournalHeight	= (int)Journal.Height;
				SettingsDlg.S.JournalTop	= (int)Journal.Top;
				SettingsDlg.S.JournalLeft	= (int)Journal.Left;

				// Expects the journal list to use a GridView with at least five columns;
				// Convert.ToInt16 rounds each width.
				GridView lv         = Journal.myList.View as GridView;
                SettingsDlg.S.JournalHeader0 = Convert.ToInt16(lv.Columns[0].ActualWidth);
				SettingsDlg.S.JournalHeader1 = Convert.ToInt16(lv.Columns[1].ActualWidth);
				SettingsDlg.S.JournalHeader2 = Convert.ToInt16(lv.Columns[2].ActualWidth);
				SettingsDlg.S.JournalHeader3 = Convert.ToInt16(lv.Columns[3].ActualWidth);
				SettingsDlg.S.JournalHeader4 = Convert.ToInt16(lv.Columns[4].ActualWidth);

			}

			if (mainDlg != null)
			{
				SettingsDlg.S.BarTop	= (int)mainDlg.Top;
				SettingsDlg.S.BarLeft	= (int)mainDlg.Left;
			}

			//Chat
			if (Chat != null)
			{
				SettingsDlg.S.ChatWidth		= (int)Chat.Width;
				SettingsDlg.S.ChatHeight	= (int)Chat.Height;
				SettingsDlg.S.ChatTop		= (int)Chat.Top;
				SettingsDlg.S.ChatLeft		= (int)Chat.Left;
			}
		}

		/// <summary>
		/// IPObserver callback for each message, where null stands for a dropped link. A message
		/// identical to the previous one is skipped, and the rest are queued so ProcessData runs on
		/// the UI thread. _lastMessage is also updated for null, so a second null in a row is
		/// skipped too.
		/// </summary>
		public void OnData(string data)
		{
			// debounce
			if (data != _lastMessage)
			{
				Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OnDataDelegate(ProcessData), data);
			}
			_lastMessage = data;
		}
		public delegate void OnDataDelegate(string data);

		/// <summary>
		/// Handles one message in this order: link loss, messages under five characters, exact
		/// control words, and finally an XML document whose root's children are processed one by
		/// one.
		/// </summary>
		private void ProcessData(string data)
		{
			if (data == null)
			{
				Log.W("Link has gone down");
				_link.Close();
				if (MainLine != null)
					MainLine.State							= Line.TermStateEnum.Uninitialised;
				// Removing the handler before adding it keeps exactly one ReconnectTimer handler,
				// however often the link drops.
				_reconnectTimer.Tick						-= new EventHandler(ReconnectTimer);
				_reconnectTimer.Tick						+= new EventHandler(ReconnectTimer);
				// Retries every 30 seconds; ReconnectTimer stops the timer while it tries.
				_reconnectTimer.Interval					= new TimeSpan(0, 0, 0, 30);
				if (mainDlg != null)
				{
					DefaultTitle = "Serververbindung verloren";
					SetTitle(null);
				}
				_reconnectTimer.Start();
				return;
			}
			if (data.Length < 5)
			{
				return;
			}
			// Control words must match exactly, including case. Most show a message box and call
			// Shutdown(), whose exit code 0 runs OnShutdown.
			switch (data)
			{
			case "unknown client":
                System.Windows.MessageBox.Show(Strings.UnknownUser);
				SettingsDlg.Display();
				return;
			case "too many clients":
				System.Windows.MessageBox.Show(Strings.Err3);
				Shutdown();
				return;
			case "trial expired":
				System.Windows.MessageBox.Show(Strings.TrialExpired);
				Shutdown();
				return;
			case "tilt":
				System.Windows.MessageBox.Show(Strings.ErrTilt);
				Shutdown();
				return;
			case "ShutDown!":
				Shutdown();
				return;
			case "X-call!":
				return;
			}

			XmlDocument doc = new XmlDocument();
			try
			{
				doc.LoadXml(data);
			}
			catch (XmlException e)
			{
				Log.W("invalid xml: {0} {1}", e.ToString(), data);
				return;
			}
			// Only the root element's children are read; the root's own name is not checked.
			XmlNode el = doc.DocumentElement.FirstChild;

			while (el != null)
			{
				// Element names are compared ignoring case. One message may carry several line
				// elements, and the one marked IsMain replaces MainLine.
				if (string.Compare(el.Name, "line", true) == 0)
				{
					Line l = LineCollection.ReadXML(el);
					if (l != null)
					{
						if (l.IsMain)
						{
							MainLine = l;
							// CFBehaviour decides what happens when the main line reports a Twin:
							// 0 asks through DialogTwin, 1 does nothing, and 2 follows at once
							// through DoFollow.
							if (!string.IsNullOrEmpty(l.Twin))
							{
								Log.W("Handling Twin with {0}", SettingsDlg.S.CFBehaviour);
								switch (SettingsDlg.S.CFBehaviour)
								{
								case 0:
									DialogTwin d = new DialogTwin();
									d.label.Text			= string.Format(Strings.Follow, l.Twin);
									d.OnDoFollow			+= new EventHandler(OnDoFollow);
									d.Show();
									break;
								case 1:
									break;
								case 2:
									l.DoFollow();
									break;
								}
							}
						}
						// Only lines flagged IsDirty trigger updates. A connected line first
						// removes any note for its connected number; then the main line goes to
						// OnChanges and any other line to the busy indicator.
						if (l.IsDirty)
						{
							if (l.State == Line.TermStateEnum.Connected && !string.IsNullOrEmpty(l.ConnectedNumber))
							{
								DialogNote.RemoveNote(l.ConnectedNumber);
							}
							if (l.IsMain)
							{
								OnChanges(l);
							}
							else
							{
								BI.OnChanges(l);
							}
						}
					}
				}
				if (string.Compare(el.Name, "settings", true) == 0)
				{
					XmlAttributeCollection attrcColl	= el.Attributes;
					XmlAttribute	attr				= attrcColl.GetNamedItem("features") as XmlAttribute;
					// features is a hex string, parsed into a 16-bit value; see the Features
					// setter.
					Features							= Convert.ToInt16(attr.Value, 16);
					Log.W("Licences: Outlook:{0} Starter:{1} Twixtel:{2} Excel:{3} Queue:{4} Absences:{5} ODBC:{6}",
							SettingsDlg.S.OutlookLicensed.ToString(),
							SettingsDlg.S.StarterLicensed.ToString(),
							SettingsDlg.S.TwixtelLicensed.ToString(),
							SettingsDlg.S.ExcelLicensed.ToString(),
							SettingsDlg.S.QueueLicensed.ToString(),
							SettingsDlg.S.AbsencesLicensed.ToString(),
							SettingsDlg.S.ODBCLicensed.ToString()
						);
					attr								= attrcColl.GetNamedItem("contactPath")	as XmlAttribute;
					if (!string.IsNullOrEmpty(attr.Value))
					{
						// contactPath names a folder, and the two CSV file names are appended to
						// it.
						SettingsDlg.S.OutlookFilename	= attr.Value + "\\Outlook.csv";
						SettingsDlg.S.ODBCFilename		= attr.Value + "\\ODBC.csv";
					}
					attr								= attrcColl.GetNamedItem("webserver") as XmlAttribute;
					if (attr != null && !string.IsNullOrEmpty(attr.Value))
					{
						SettingsDlg.S.WebServer			= attr.Value;
					}
					// Only the exact text true grants access; any other non-empty text denies it,
					// and an empty one keeps the previous value.
					attr								= attrcColl.GetNamedItem("accessToAbsences") as XmlAttribute;
					if (!string.IsNullOrEmpty(attr.Value))
					{
						SettingsDlg.S.AccessToAbsences	= (attr.Value == "true");
					}
					// Runs for every settings element, so each reconnect reloads the contact
					// sources and, when that module is available, starts another appointment
					// timer.
					InitModules();

					// The presence macro and the command-line number run only for the first
					// settings element after start.
					if (_startsFirstTime && MainLine != null)
					{
						if (!string.IsNullOrEmpty(SettingsDlg.S.Anwesenheitsmakro))
						{
							MainLine.AddCommand(SettingsDlg.S.Anwesenheitsmakro);
						}
						if (!string.IsNullOrEmpty(CommandLine.number))
						{
							Log.W("Calling: {0}", CommandLine.number);
							MakeCall(CommandLine.number);
						}
					}
					_startsFirstTime	= false;
					SetTitle(null);

					mainDlg.UpdateDisplay();
					BI.InitDone();
					// Auto-login uses LastAgentID from the settings and applies only to an agent
					// line that is logged out.
					if (SettingsDlg.S.AutoAgent && MainLine != null && MainLine.IsAgent && MainLine.AgentState == Line.AgentStateEnum.LoggedOut)
					{
						MainLine.SetAgentState(Line.AgentStateEnum.LoggedIn, SettingsDlg.S.LastAgentID);
					}
				}
				if (string.Compare(el.Name, "missedcalls", true) == 0)
				{
					// Missed calls are parsed on a worker thread that first waits for contact
					// loading; see MissedCallsThread.
					Thread t = new Thread(new ParameterizedThreadStart(MissedCallsThread));
					t.Start(el);
				}
				if (string.Compare(el.Name, "TwixResult", true) == 0)
				{
					// Results are dropped when no DialogTwix is open.
					if (twixDialog != null)
					{
						twixDialog.SetData(el);
					}
				}
				if (string.Compare(el.Name, "chat", true) == 0)
				{
					Chat.ReadXML(el);
				}
				el = el.NextSibling;
			}
		}

		/// <summary>
		/// Raised by DialogTwin when the user accepts the follow offer.
		/// </summary>
		private void OnDoFollow(object sender, EventArgs e)
		{
			MainLine.DoFollow();
		}

		/// <summary>
		/// If the line is busy and the default button for its state is btnCall or btnDrop, the
		/// hotkey acts as that button. Otherwise it hides an active bar. If the bar is not active,
		/// HotkeyBehaviour 1 opens the dial view, and 2 copies the foreground application's
		/// selection and pastes it into the dial box for DoHotkey.
		/// </summary>
		private void hotkey_Pressed(object sender, EventArgs e)
		{
			bool didSomething = false;

			Log.W("Hotkey pressed");
			if (MainLine != null && MainLine.State != Line.TermStateEnum.Idle)
			{
				// Behaviour.Features is indexed by the numeric value of the line state.
				if (Behaviour.Features[(int)MainLine.State].DefaultButton == "btnCall")
				{
					OnButtonCall(sender, e);
					didSomething = true;
				}
				if (Behaviour.Features[(int)MainLine.State].DefaultButton == "btnDrop")
				{
					OnButtonDrop(sender, e);
					// Set after OnButtonDrop has cleared it, so the bar may minimise once the line
					// is idle again.
					_autoClose = true;
					didSomething = true;
				}
			}
			if (didSomething)
				return;

			if (mainDlg.IsActive)
			{
				// toggle autohide
				ShowApp(false, false, false);
			}
			else
			{
				string text;
				if (SettingsDlg.S.HotkeyBehaviour == 1)
				{
					ShowApp(true, true, true);
					mainDlg.ShowDialog(xCallDlg.DisplayEnum.DialNumber);
					text					= mainDlg.redialBox.Text;
					mainDlg.redialBox.Focus();
					mainDlg.redialBox.Text	= "";
				}
				if (SettingsDlg.S.HotkeyBehaviour == 2)
				{
					// The clipboard is cleared first, so an empty redial box afterwards means
					// nothing was copied. The sleeps come before and after the Ctrl+C sent to the
					// focused window.
					System.Windows.Forms.Clipboard.Clear();
					Thread.Sleep(500);
					SendCtrlC();
					Thread.Sleep(10);
					ShowApp(true, true, true);
					mainDlg.ShowDialog(xCallDlg.DisplayEnum.DialNumber);
					// The box's text is saved and cleared, and the box has focus, so the Ctrl+V
					// that follows pastes the clipboard into it.
					text					= mainDlg.redialBox.Text;
					mainDlg.redialBox.Focus();
					mainDlg.redialBox.Text	= "";
					SendCtrlV();
					// DoHotkey is queued at background priority, after pending input work, and
					// receives the saved text so it can restore it.
					System.Windows.Application.Current.Dispatcher.BeginInvoke(
									DispatcherPriority.Background,
									(Action<string>)((string oldText) =>
									{
										Thread.Sleep(10);
										DoHotkey(oldText);
									}), text);
				}
			}
		}
		/// <summary>
		/// Reads what was pasted. If every character is a digit, space, plus, minus, parenthesis,
		/// slash, quote mark, tab or line break, whitespace is removed and the number is dialled;
		/// otherwise the old text is restored and the dial view opens. Example: "044 123 45 67"
		/// becomes 0441234567; with no leading plus and at least MaxLenInt characters,
		/// Line.PBXAccessCode is put in front.
		/// </summary>
		private void DoHotkey(string oldText)
		{

			Thread.Sleep(500);
			string text	= mainDlg.redialBox.Text;
			Log.W("String from CtrlV: {0}", text);
			bool numberOnly = !string.IsNullOrEmpty(text);
			if (numberOnly)
			{
				Log.W("Text in Clipboard: {0}", text);
				string allowed			= " +-()/'`´0123456789\r\n\t";
				char[] ok				= allowed.ToCharArray();
				for (int i=0; i<text.Length; ++i)
				{
					// Checks one character at a time; a single character outside the allowed set
					// marks the text as not a number.
					if (text.IndexOfAny(ok, i, 1) == -1)
						numberOnly		= false;
				}
				text					= text.Replace(" ", "");
				text					= text.Replace("\r", "");
				text					= text.Replace("\t", "");
				text					= text.Replace("\n", "");
				text					= text.Trim();
			}
			mainDlg.Cursor				= System.Windows.Input.Cursors.Arrow;
			if (numberOnly && !string.IsNullOrEmpty(text))
			{
				// Numbers that start with + are dialled as they are.
				if (text[0] != '+' && text.Length >= SettingsDlg.S.MaxLenInt)
				{
					text				= Line.PBXAccessCode + text;
				}
				MakeCall(text);
			}
			else
			{
				mainDlg.redialBox.Text	= oldText;
				ShowApp(true, true, true);
				OnButtonCall(null, null);
			}
		}

		/// <summary>
		/// Presses Control and then C, and releases them in reverse order with 10 ms pauses, so the
		/// keystroke reaches whichever window has focus.
		/// </summary>
		private void SendCtrlC()
		{
			int	VK_C			= 0x43;
			uint KEYEVENTF_KEYUP = 0x0002;
			byte VK_CONTROL		= 0x11;

			// Use keybd_event since Clipboard.Clear doesn't go well with
			// control key still pressed.
			keybd_event(VK_CONTROL, 0, 0, 0);
			Thread.Sleep(10);
			keybd_event((byte)VK_C, 0, 0, 0);
			Thread.Sleep(10);
			keybd_event((byte)VK_C, 0, KEYEVENTF_KEYUP, 0);
			Thread.Sleep(10);
			keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, 0);
			Thread.Sleep(10);
		}
		/// <summary>
		/// Same key sequence as SendCtrlC, with V instead of C.
		/// </summary>
		private void SendCtrlV()
		{
			int	VK_V = 0x56;
			uint KEYEVENTF_KEYUP = 0x0002;
			byte VK_CONTROL = 0x11;

			// Use keybd_event since Clipboard.Clear doesn't go well with
			// control key still pressed.
			keybd_event(VK_CONTROL, 0, 0, 0);
			Thread.Sleep(10);
			keybd_event((byte)VK_V, 0, 0, 0);
			Thread.Sleep(10);
			keybd_event((byte)VK_V, 0, KEYEVENTF_KEYUP, 0);
			Thread.Sleep(10);
			keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, 0);
			Thread.Sleep(10);
		}

		/// <summary>
		/// Applies a main-line update: muting, a message for an uninitialised line, the per-call
		/// handlers for calls in CallsChanged, the title, the bar's view, and finally the popup or
		/// auto-minimise. An update for any other line returns at once.
		/// </summary>
		public void OnChanges(Line aLine)
		{
			if (aLine != MainLine)
			{
				return;
			}

			// With Muting on, audio is muted while the main call is not IDLE and unmuted
			// otherwise.
			if (SettingsDlg.S.Muting)
			{
				if (aLine.MainCall != null && aLine.MainCall.State != CallStateEnum.IDLE)
				{
					Mixer.Mute();
				}
				else
				{
					Mixer.UnMute();
				}
			}

			switch (aLine.State)
			{
			case Line.TermStateEnum.Uninitialised:
				System.Windows.MessageBox.Show(Strings.NoTelAvail);
				break;
			}

			if (aLine.CallsChanged.Contains(aLine.MainCall))
				OnMainCallChanges();

			if (aLine.CallsChanged.Contains(aLine.EnqCall))
				OnEnqCallChanges();

			// Checks queue slots 0 to 4; a slot's call that appears in CallsChanged is passed to
			// OnQueueCallChanges.
			for (int i=0; i<5; ++i)
			{
				if (aLine.CallsChanged.Contains(aLine.QueueCall(i)))
					OnQueueCallChanges(aLine.QueueCall(i));
			}

			// The title shows the absence text when one is set; otherwise it shows name and
			// address, plus the agent state for agent lines.
			if (string.IsNullOrEmpty(aLine.Absence))
			{
				DefaultTitle = aLine.DisplayName + " (" + aLine.Address + ")";
				if (aLine.IsAgent)
				{
					DefaultTitle += " ";
					if (aLine.AgentState == Line.AgentStateEnum.LoggedIn)
					{
						DefaultTitle += "Eingeloggt (" + aLine.AgentID + ")";
					}
					else
						if (aLine.AgentState == Line.AgentStateEnum.Pause)
					{
						DefaultTitle += "Pause";
					}
					else
						if (aLine.AgentState == Line.AgentStateEnum.LoggedOut)
					{
						DefaultTitle += "Ausgeloggt";
					}
				}
			}
			else
			{
				DefaultTitle = "Abwesenheit: " + aLine.Absence;
			}
			SetTitle(null);

			mainDlg.UpdateDisplay();
			if (aLine.State == Line.TermStateEnum.Idle)
			{
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.Buttons);
			}
			else
			{
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.CallInfo1);
			}

			// A non-idle line pops up the windows, activating them only while dialing, and sets
			// _autoClose. When the line is back to Idle with it set, the AutoMinimize property
			// hides the bar after a one-second sleep on the dispatcher thread.
			if (aLine.State != Line.TermStateEnum.Idle)
			{
				ShowApp(true, (aLine.State == Line.TermStateEnum.Dialing), false);
				_autoClose = true;
			}
			else if (_autoClose)
			{
				if (SettingsDlg.S.GetNamedProperty("AutoMinimize"))
				{
					Action a = () =>
						{
							Thread.Sleep(1000);
							ShowApp(false, false, false);
						};
					System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, a);
				}
			}
		}

		/// <summary>
		/// Reacts to the main call's new state. IDLE is where a finished call is journaled and
		/// reset; the other cases update the redial list, the title timer and helper dialogs.
		/// </summary>
		private void OnMainCallChanges()
		{
			Log.W("Main callstate changed to: {0}", MainLine.MainCall.StateString());

			switch (MainLine.MainCall.State)
			{
			case CallStateEnum.IDLE:
				_wantedFeature = Behaviour.FeatureEnum.None;
				if (SettingsDlg.S.PopupBehaviour == 1 || SettingsDlg.S.PopupBehaviour == 2)
				{
					// delete balloon
					_notifyIcon.Visible = false;
					_notifyIcon.Visible = true;
				}
				mainDlg.TitleTimer.Stop();

				//	check for reminder
				//	missed call:	OLDSTATE=RINGBACK
				//	uncompleted:	OLDSTATE=BUSY
				if (MainLine.MainCall.OldState == CallStateEnum.RINGBACK && MainLine.MainCall.Age() > 5 && !MainLine.MainCall.IsEnquiry ||
					MainLine.MainCall.OldState == CallStateEnum.BUSY     && !MainLine.MainCall.IsCompleted)
				{
					// Together with the test above, a reminder is offered only when CallReminders
					// is on, for an outgoing call that never connected and that either rang back
					// with Age() over 5 outside an enquiry or ended busy with no completion set
					// up.
					if (!MainLine.MainCall.WasConnected && !MainLine.MainCall.IsInbound && SettingsDlg.S.CallReminders)
					{
						new DialogReminder()
							{ 
							    Number = MainLine.MainCall.MainNumber,
							    Message = String.Format("Soll der nicht zustande gekommene Anruf {0} nun ausgeführt werden?", MainLine.MainCall.MainNumber)
							}.Show();
					}
				}

				JournalEntry entry	= new JournalEntry();
				Call aCall			= MainLine.MainCall;
				// AnswerMode is 1 for a call that was connected, 2 for one flagged IsUGCall, and 0
				// otherwise.
				if (aCall.WasConnected)
					entry.AnswerMode = 1;
				else
					entry.AnswerMode = aCall.IsUGCall ? 2 : 0;
				entry.Charge		= aCall.Charge;
				entry.Inbound		= aCall.IsInbound;			// AnswerMode is composed of inbound/outbound and accepted/unanswered/busy
				if (aCall.Contact != null)
					entry.Name = aCall.Contact.FullName;
				entry.Number		= aCall.MainNumber;
				entry.Time			= aCall.StartTime;
				entry.DurationInSecs = aCall.Age();
				entry.AnsweredBy		= MainLine.Address;
				// ExcelModule receives every finished main call, before the journal filter further
				// down.
				ExcelModule.AddJournal(entry);
				// A note is added for an unanswered inbound call with a number, and only if the
				// pointer moved 10 pixels or less since the call was offered.
				if (MainLine.MainCall.IsInbound && !MainLine.MainCall.WasConnected && !HasMouseMoved() && SettingsDlg.S.CallNote && MainLine.MainCall.MainNumber != string.Empty && !MainLine.MainCall.IsUGCall)
				{
					DialogNote.AddNote(entry);
				}
				// The mask test treats CallStateEnum as bit flags. A call whose previous state was
				// IDLE, DIALTONE or DIALING never got further, so it is left out of the journal
				// list.
				if ((MainLine.MainCall.OldState & (CallStateEnum.IDLE|CallStateEnum.DIALTONE|CallStateEnum.DIALING)) == 0 && MainLine.MainCall.MainNumber != string.Empty)
				{
					SettingsDlg.S.Journal.Insert(0, entry);
				}
				// ResetData runs after the entry has been built from the call's data.
				MainLine.MainCall.ResetData();
				break;
			case CallStateEnum.DIALTONE:
				// A new dial tone clears the dial box.
				mainDlg.redialBox.Text = "";
				break;
			case CallStateEnum.OFFERING:
				OnOffering(MainLine.MainCall);
				break;
			case CallStateEnum.RINGBACK:
				AddToRedial(MainLine.MainCall.MainNumber);
				break;
			case CallStateEnum.CONNECTED:
				OnConnected(MainLine.MainCall);
				AddToRedial(MainLine.MainCall.MainNumber);
				if (MainLine.MainCall.Contact != null)
				{
					if ((MainLine.MainCall.Contact.Origin == Contact.OriginEnum.Outlook ||
						 MainLine.MainCall.Contact.Origin == Contact.OriginEnum.OutlookCSV)
						&& SettingsDlg.S.OutlookAvailable
						&& SettingsDlg.S.OutlookShowContact == 1)
					{
						OutlookHelper.ShowOutlookContact(MainLine.MainCall.Contact);
					}
				}
				// Feature bit 0x800 on a connected call puts Hold on the first feature button of
				// the connected state.
				if ((MainLine.MainCall.Features & 0x800)==0x800)
				{
					Behaviour.Features[(int)Line.TermStateEnum.Connected].Feature1 = Behaviour.FeatureEnum.Hold;
				}
				mainDlg.TitleTimer.Start();
				break;
			case CallStateEnum.BUSY:
				AddToRedial(MainLine.MainCall.MainNumber);
				// check if we can display a ccbs
				if ((MainLine.MainCall.Features & 0x10)==0x10 && (MainLine.MainCall.Features2 &0x8)==0x8 && MainLine.PBX==Line.PBXEnum.Others && !MainLine.MainCall.IsCompleted)
				{
					// Setting IsCompleted first stops a second dialog on later BUSY updates. It
					// also stops the busy reminder when the call goes IDLE.
					MainLine.MainCall.IsCompleted	= true;
					DialogCCBS d	= new DialogCCBS();
					d.OnCCBS		+= new EventHandler(ccbs_OnCCBS);
					d.Show();
				}
				break;
			case CallStateEnum.CONFERENCED:
				mainDlg.TitleTimer.Start();
				break;
			}
		}

		/// <summary>
		/// Works like the main-call handler, but only for offering, connected and idle. At IDLE the
		/// call is journaled unless it never got past dialing, and its note does not depend on
		/// pointer movement.
		/// </summary>
		private void OnEnqCallChanges()
		{
			Log.W("Enq callstate changed to: {0}", MainLine.EnqCall.StateString());

			switch (MainLine.EnqCall.State)
			{
			case CallStateEnum.OFFERING:
				OnOffering(MainLine.EnqCall);
				break;
			case CallStateEnum.CONNECTED:
				OnConnected(MainLine.EnqCall);
				break;
			case CallStateEnum.IDLE:
				if (	MainLine.EnqCall.OldState != CallStateEnum.DIALING
					&&	MainLine.EnqCall.OldState != CallStateEnum.DIALTONE
					&&	MainLine.EnqCall.OldState != CallStateEnum.IDLE
					)
				{
					JournalEntry entry	= new JournalEntry();
					Call aCall			= MainLine.EnqCall;
					if (aCall.WasConnected)
						entry.AnswerMode = 1;
					else
						entry.AnswerMode = aCall.IsUGCall ? 2 : 0;
					entry.Charge		= aCall.Charge;
					entry.Inbound		= aCall.IsInbound;			// AnswerMode is composed of inbound/outbound and accepted/unanswered/busy
					if (aCall.Contact != null)
						entry.Name = aCall.Contact.FullName;
					entry.Number		= aCall.MainNumber;
					entry.Time			= aCall.StartTime;
					entry.DurationInSecs = aCall.Age();
					entry.AnsweredBy		= MainLine.Address;
					SettingsDlg.S.Journal.Insert(0, entry);
					ExcelModule.AddJournal(entry);
					if (MainLine.EnqCall.IsInbound
							&& !MainLine.EnqCall.WasConnected
							&& SettingsDlg.S.CallNote
							&& MainLine.EnqCall.MainNumber != string.Empty
							&& !MainLine.EnqCall.IsUGCall)
					{
						DialogNote.AddNote(entry);
					}
				}
				MainLine.EnqCall.ResetData();
				break;
			}
		}
		/// <summary>
		/// An offering queue call goes through OnOffering and starts the bar's QueueTimer. At IDLE
		/// only calls that never connected are journaled, so AnswerMode here is 2 or 0; the timer
		/// stops whichever queue call goes idle.
		/// </summary>
		private void OnQueueCallChanges(Call aCall)
		{
			switch (aCall.State)
			{
			case CallStateEnum.OFFERING:
				OnOffering(aCall);
				mainDlg.QueueTimer.Start();
				break;
			case CallStateEnum.IDLE:
				if (!aCall.WasConnected)
				{
					JournalEntry entry	= new JournalEntry();
					if (aCall.WasConnected)
						entry.AnswerMode = 1;
					else
						entry.AnswerMode = aCall.IsUGCall ? 2 : 0;
					entry.Charge		= aCall.Charge;
					entry.Inbound		= aCall.IsInbound;			// AnswerMode is composed of inbound/outbound and accepted/unanswered/busy
					if (aCall.Contact != null)
						entry.Name = aCall.Contact.FullName;
					entry.Number		= aCall.MainNumber;
					entry.Time			= aCall.StartTime;
					entry.DurationInSecs = aCall.Age();
					entry.AnsweredBy		= MainLine.Address;
					SettingsDlg.S.Journal.Insert(0, entry);

					if (aCall.IsInbound
							&& !HasMouseMoved()
							&& SettingsDlg.S.CallNote
							&& aCall.MainNumber != string.Empty
							&& !aCall.IsUGCall)
					{
						DialogNote.AddNote(entry);
					}
				}

				mainDlg.QueueTimer.Stop();
				aCall.ResetData();
				break;
			}
		}

		private void OnOffering(Call aCall)
		{
			_lastMousePoint				= System.Windows.Forms.Control.MousePosition;
			SetAastraDisplay(aCall);

			// The balloon shows the caller ID under the bar title. The call goes into the icon's
			// Tag so a click answers it, and removing the handler before adding it keeps only one.
			if (SettingsDlg.S.PopupBehaviour == 1 || SettingsDlg.S.PopupBehaviour == 2)
			{
				_notifyIcon.BalloonTipText	= mainDlg.Title;
				_notifyIcon.ShowBalloonTip(6000, "", aCall.FriendlyCallerID(), ToolTipIcon.None);
				_notifyIcon.Tag				= aCall;
				_notifyIcon.BalloonTipClicked -= new System.EventHandler(BalloonTipClicked);
				_notifyIcon.BalloonTipClicked += new System.EventHandler(BalloonTipClicked);
			}
			// StarterStartState 1 launches the starter while the call is offered, and 2 on connect
			// (see OnConnected). Numbers of MaxLenInt characters or fewer never launch it, and
			// StarterStarted prevents a second launch for the same call.
			if (	SettingsDlg.S.StarterAvailable
				&&	SettingsDlg.S.StarterStartState == 1
				&&	!aCall.StarterStarted
				&&	!string.IsNullOrEmpty(aCall.MainNumber)
				&&	aCall.MainNumber.Length > SettingsDlg.S.MaxLenInt
				)
			{
				// Call.Contact is never null; a known caller is one with a stored contact.
				if (SettingsDlg.S.StarterIfKnown && aCall.Contact.IsStored) StartStarter(aCall);
				if (!SettingsDlg.S.StarterIfKnown) StartStarter(aCall);
			}
			if (	SettingsDlg.S.OutlookAvailable
				&&	SettingsDlg.S.OutlookShowContact == 1
				)
			{
				OutlookHelper.ShowOutlookContact(aCall.Contact);
			}
			// The command-line AutoAnswer option answers every offered call after the popups
			// above.
			if (CommandLine.AutoAnswer)
			{
				MainLine.Answer(aCall);
			}
		}

		/// <summary>
		/// The icon's Tag decides what a click does. A Call is answered if it is still offering;
		/// the settings object set by Start stops the pending shutdown and opens the settings.
		/// </summary>
		private void BalloonTipClicked(object sender, EventArgs e)
		{
			Call aCall = _notifyIcon.Tag as Call;
			if (aCall != null)
			{
				if (aCall.State == CallStateEnum.OFFERING)
				{
					MainLine.Answer(aCall);
				}
			}

			Settings settings = _notifyIcon.Tag as Settings;
			if (settings != null)
			{
				_shutDowntimer.Stop();
				SettingsDlg.Display();
			}
		}
		private void OnConnected(Call aCall)
		{
			SetAastraDisplay(aCall);

			if (SettingsDlg.S.StarterAvailable
				&& SettingsDlg.S.StarterStartState == 2
				&& !aCall.StarterStarted
				&& !string.IsNullOrEmpty(aCall.MainNumber)
				&& aCall.MainNumber.Length > SettingsDlg.S.MaxLenInt)
			{
				if (SettingsDlg.S.StarterIfKnown && aCall.Contact.IsStored) StartStarter(aCall);
				if (!SettingsDlg.S.StarterIfKnown) StartStarter(aCall);
			}
		}

		/// <summary>
		/// Waits up to about 100 seconds for _modulesPendingInit to reach zero, so contact names
		/// can be looked up. The postfix ++ leaves timeout at 101 only when the wait runs out: at
		/// 100 the test fails and the value becomes 101, while an early exit stops before the
		/// increment. Each child element becomes a journal entry.
		/// </summary>
		private void MissedCallsThread(object o)
		{
			int timeout				= 0;
			Thread.Sleep(100);
			while (_modulesPendingInit > 0 && timeout++ < 100)
			{
				Thread.Sleep(1000);
			}
			if (timeout > 100)
				return;

			XmlNode n				= (XmlNode)o;
			for (XmlNode i = n.FirstChild; i != null; i = i.NextSibling)
			{
				// NAME and MAINNUMBER may be missing; DURATION, START, ISINBOUND, WASCONNECTED and
				// WASUGANSWERED are read directly.
				string name			= (i.Attributes.GetNamedItem("NAME") != null) ? i.Attributes.GetNamedItem("NAME").Value : "";
				string address		= "";
				int dur				= int.Parse(i.Attributes.GetNamedItem("DURATION").Value);
				string dialed		= (i.Attributes.GetNamedItem("MAINNUMBER") != null) ? i.Attributes.GetNamedItem("MAINNUMBER").Value : "";
				string startDate	= i.Attributes.GetNamedItem("START").Value;
				string isInboundStr	= i.Attributes.GetNamedItem("ISINBOUND").Value;
				bool inbound		= (isInboundStr == "true") ? true : false;
				string wasConnected	= i.Attributes.GetNamedItem("WASCONNECTED").Value;
				string wasUGAnswered = i.Attributes.GetNamedItem("WASUGANSWERED").Value;
				int type;
				// Same AnswerMode rule as for live calls: WASCONNECTED gives 1, WASUGANSWERED
				// gives 2, and anything else gives 0.
				if (wasConnected == "true")
				{
					type = 1;
				}
				else
				{
					if (wasUGAnswered == "true")
					{
						type = 2;
					}
					else
					{
						type = 0;
					}
				}
				// START is in day.month.year hour:minute:second order, and leading zeros are not
				// required.
				DateTime start			= DateTime.ParseExact(startDate, "d.M.yyyy H:m:s", CultureInfo.InvariantCulture);
				JournalEntry e			= new JournalEntry(name, dialed, start, inbound, type, dur, address, "", "");
				// A contact found for the number replaces the name the server sent.
				Contact c				= Contact.GetContactByNumber(dialed);
				if (c != null)
				{
					e.Name				= c.FullName;
				}
				// Invoke blocks this worker until the UI thread has inserted the entry. Each entry
				// goes to the top, so the last child ends up first; unanswered inbound calls also
				// get a note.
				this.Dispatcher.Invoke(
					DispatcherPriority.Normal, (Action<JournalEntry>)((JournalEntry entry) =>
					{
						SettingsDlg.S.Journal.Insert(0, entry);
						if (entry.Inbound && entry.AnswerMode == 0)
							DialogNote.AddNote(entry);
					}), e);
			}
		}

		/// <summary>
		/// Loops forever: every 2 seconds it dials CommandLine.autoDial when the main call is idle
		/// and drops the call otherwise, calling MainLine from this worker thread.
		/// </summary>
		private void AutodialThread(object o)
		{
			while (true)
			{
				Thread.Sleep(2000);
				if (MainLine != null)
				{
					if (MainLine.MainCall.State == CallStateEnum.IDLE)
					{
						MainLine.MakeCall(CommandLine.autoDial, null);
					}
					else
					{
						MainLine.Drop(MainLine.MainCall);
					}
				}
			}
		}

		/// <summary>
		/// Marks the line uninitialised and tries ConnectToServer(true). Only a result of 0
		/// restarts the timer, so success or -1 leaves it stopped.
		/// </summary>
		private void ReconnectTimer(object sender, EventArgs e)
		{
			Log.W("ReconnectTimer");
			mainDlg.Title = Strings.Err8;
			if (MainLine!=null) MainLine.State = Line.TermStateEnum.Uninitialised;
			DispatcherTimer t = (DispatcherTimer)sender;
			t.Stop();
			if (ConnectToServer(true) ==0)
				t.Start();
		}

		private void ShutDowntimer(object sender, EventArgs e)
		{
			Shutdown();
		}
		/// <summary>
		/// Fires once, because it stops its timer on the first tick. When calendar use is enabled,
		/// it sends the XML from OutlookHelper.Appointments to the server.
		/// </summary>
		private void OutlookAbsenceTimer(object sender, EventArgs e)
		{
			DispatcherTimer t = sender as DispatcherTimer;
			t.Stop();
			if (SettingsDlg.S.OutlookEnabled && SettingsDlg.S.OutlookUseCalendar)
			{
				XmlDocument doc = OutlookHelper.Appointments();
				Link.Send(doc.InnerXml);
			}
		}
		/// <summary>
		/// Returns true when this process should run. The first process to take the named mutex
		/// watches dialthis.txt in the user's application-data folder. A later process writes its
		/// arguments there, joined with spaces including a trailing one, and returns false so Start
		/// exits. Any exception, an abandoned mutex included, is logged and lets the process run.
		/// </summary>
		private bool CheckOnlyInstance()
		{
			if (CommandLine.MultipleInstances)
				return true;

			// instancing
    		SingleMutex = new System.Threading.Mutex(false, "xCall");
			try
			{
				// With a 1 ms timeout, WaitOne returns almost at once instead of blocking while
				// another process holds the mutex.
				if (SingleMutex.WaitOne(1, true))				//owns the mutex?
				{						
					string dataFolder;
					try
					{
						dataFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
						dataFolder += "\\xCall\\";
						FileSystemWatcher fsw = new FileSystemWatcher(dataFolder, "dialthis.txt");
						fsw.EnableRaisingEvents = true;
						fsw.NotifyFilter = NotifyFilters.LastWrite;
						fsw.Changed += new FileSystemEventHandler(DialThis_Changed);
					}
					catch
					{
					}
					return true;
				}
				else
				{
					// Without arguments nothing is written, and the process still exits.
					if (Environment.GetCommandLineArgs().Length > 1)
					{
						string dialthis			= Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
						dialthis				+= "\\xCall\\dialthis.txt";
						string cmdline			= string.Empty;
						for (int i=1; i<Environment.GetCommandLineArgs().Length; ++i)
						{
							cmdline				+= Environment.GetCommandLineArgs()[i] + " ";
						}
						TextWriter writer		= File.CreateText(dialthis);
						try
						{
							writer.WriteLine(cmdline);
						}
						finally
						{
							if (writer != null)
								writer.Dispose();
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.W(ex.Message);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Raised on a FileSystemWatcher thread for each write. It reads the first line, waits up
		/// to 10 seconds for the main line to be idle, dials through MakeCall and deletes the file;
		/// a number that arrives while the line stays busy is deleted with the file.
		/// </summary>
		private void DialThis_Changed(object sender, FileSystemEventArgs e)
		{
			Thread.Sleep(100);
			string fileName = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			fileName += "\\xCall\\dialthis.txt";
			try
			{

				using (StreamReader sr = new StreamReader(fileName, System.Text.Encoding.Default))
				{
					string number		= sr.ReadLine();
					// Closed before waiting for the line, so another instance can write the file.
					sr.Close();
					Log.W("Reading from dialthis.txt {0}", number);
					// Waits up to 10 seconds for the line to become idle.
					for (int i=0; i<10; ++i)
					{
						if (MainLine != null && MainLine.State == Line.TermStateEnum.Idle)
						{
							MakeCall(number);
							break;
						}
						Thread.Sleep(1000);
					}
				}
				File.Delete(fileName);
			}
			catch (System.Exception ex)
			{
				Log.W(ex.Message);
			}
		}

		/// <summary>
		/// Returns 1 once Init has been sent, 0 when the caller should try again, and -1 after
		/// Shutdown has been requested. With reconnect=true an unreachable server brings up no
		/// prompt and gives 0.
		/// </summary>
		public int ConnectToServer(bool reconnect)
		{
			if (_link == null)
				_link = new IPLink(this);
			// Repeats until a server is set; cancelling the synchronous settings dialog ends the
			// app.
			while (string.IsNullOrEmpty(SettingsDlg.S.Server))
			{
				if (SettingsDlg.DisplaySync() == false)
				{
                    System.Windows.MessageBox.Show("Die Einstellungen müssen vorgenommen werden, um xCall verwenden zu können.");
					Log.W("no server specified");
					Shutdown();
					return -1;
				}
			}
			string username;
			// LoginMethod 0 identifies the client by Windows user name, and any other value by
			// machine name.
			if (SettingsDlg.S.LoginMethod == 0) username = Environment.UserName;
			else username = Environment.MachineName;
			if (SettingsDlg.S.GetNamedProperty("ForceLogin"))
			{
				DialogLogin d		= new DialogLogin();
				if (d.ShowDialog() == true)
				{
					username		= d.txtLogin.Text;
				}
				else
				{
					Log.W("Force login failed");
					Shutdown();
					return -1;
				}
			}
			else if (SettingsDlg.S.GetNamedProperty("UseRegistryForID", out string specPath))
			{
				// The property holds a full registry path whose last backslash separates key and
				// value name. For example, HKEY_CURRENT_USER\Software\Vendor\UserId reads the
				// value UserId under HKEY_CURRENT_USER\Software\Vendor. An empty value read keeps
				// the user name chosen above.
				if (string.IsNullOrEmpty(specPath))
				{
					System.Windows.MessageBox.Show("No value for UseRegistryForID");
				}
				else
				{
					int pos			= specPath.LastIndexOf('\\');
					string path		= specPath.Substring(0, pos);
					string key		= specPath.Substring(pos + 1);
					Log.W("Getting Registry key path='{0}', key='{1}'", path, key);
					string v		= Microsoft.Win32.Registry.GetValue(path, key, "") as string;
					Log.W("Returned: '{0}'", v);
					if (!string.IsNullOrEmpty(v))
					{
						username	= v;
					}
				}
			}
			switch (_link.Connect(SettingsDlg.S.Server, 1516))
			{
			case IPLink.ConnectResult.OK:
				// Init carries the chosen ID, followed by the Windows user name in every case.
				_link.Send("Init {0} {1}", username, Environment.UserName);
				Log.W("Init sent");
                return 1;
			case IPLink.ConnectResult.NoDNS:
			case IPLink.ConnectResult.NoConnection:
				if (!reconnect)
				{
					System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(Strings.ServerNotFound, "xCall", System.Windows.MessageBoxButton.YesNoCancel);
					if (result == System.Windows.MessageBoxResult.No)
					{
						Shutdown();
						Log.W("server not found, no retry");
						return -1;
					}
					else
						if (result == System.Windows.MessageBoxResult.Yes)
					{
						Log.W("server not found, retry");
						return 0;
					}
					else
						if (result == System.Windows.MessageBoxResult.Cancel)
					{
						if (SettingsDlg.DisplaySync() == true)
						{
							Log.W("server re-set, retry");
							return 0;
						}
						Shutdown();
						Log.W("server not re-set, give up");
						return -1;
					}
				}
				// Other connect results, and every failure while reconnecting, end up returning 0.
				break;
			}
			return 0;
		}

		/// <summary>
		/// Writes a per-user URL handler under HKEY_CURRENT_USER\SOFTWARE\Classes: the protocol key
		/// with an empty URL Protocol value, the executable as icon, and an open command that
		/// passes the link as %1. Failures are only logged.
		/// </summary>
		private void RegisterProtocol(string proto)
		{
			string baseKey = @"HKEY_CURRENT_USER\SOFTWARE\Classes\";
			try
			{
				Microsoft.Win32.Registry.SetValue(baseKey + proto, null, "URL:" + proto + " Protocol");
				Microsoft.Win32.Registry.SetValue(baseKey + proto, "URL Protocol", "", Microsoft.Win32.RegistryValueKind.String);
				Microsoft.Win32.Registry.SetValue(baseKey + proto + @"\DefaultIcon", null, Environment.GetCommandLineArgs()[0]);
				Microsoft.Win32.Registry.SetValue(baseKey + proto + @"\shell\open\command", null, Environment.GetCommandLineArgs()[0] + " %1");
			}
			catch (System.Exception ex)
			{
				Log.W("cannot register protocol ({0})\r\n{1}", ex.Message, ex.StackTrace);
			}
		}
		/// <summary>
		/// Logs the exception and marks it handled, so the dispatcher keeps running after any
		/// unhandled UI exception.
		/// </summary>
		private void UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			Log.W("Unhandled Exception: {0}\r{1}", e.Exception.ToString(), e.Exception.StackTrace.ToString());
			e.Handled = true;
		}
		/// <summary>
		/// Starts the contact sources available to this client. Each asynchronous load raises
		/// _modulesPendingInit by one, and the OutlookAvailable branch raises it twice.
		/// </summary>
		private void InitModules()
		{
			if (SettingsDlg.S.GetNamedProperty("UseOutlookCSV"))
			{
				OutlookHelper.ReadCsv();
			}
			if (SettingsDlg.S.OutlookAvailable)
			{
				_modulesPendingInit++;
				OutlookHelper.LoadAsync();
				_modulesPendingInit++;
				Contact.ReadAsyncFromFile(SettingsDlg.S.OutlookFilename, Contact.OriginEnum.OutlookCSV);
				GetOutlookAppointments();
			}
			if (SettingsDlg.S.ExcelLicensed)
			{
				ExcelModule.ReadTelephoneBook();
				ExcelModule.ReadKostenstelle();
				// UseKST is on only when Kostenstelle.List has more than one entry.
				UseKST		= Kostenstelle.List.Count > 1;
			}
			if (SettingsDlg.S.ODBCLicensed)
			{
				_modulesPendingInit++;
				Contact.ReadAsyncFromFile(SettingsDlg.S.ODBCFilename, Contact.OriginEnum.ODBC);
			}
		}
		/// <summary>
		/// Each call starts a new 10-second timer, which OutlookAbsenceTimer stops after its single
		/// tick.
		/// </summary>
		public void GetOutlookAppointments()
		{
			DispatcherTimer outlookCalendarTimer = new DispatcherTimer();
			outlookCalendarTimer.Interval = new TimeSpan(0, 0, 10);
			outlookCalendarTimer.Tick += new EventHandler(OutlookAbsenceTimer);
			outlookCalendarTimer.Start();
		}
		/// <summary>
		/// Puts a number at the front of the redial list. Empty numbers and numbers already in the
		/// list are skipped, so an existing entry keeps its place.
		/// </summary>
		private void AddToRedial(string s)
		{
			if (string.IsNullOrEmpty(s))
				return;

			foreach (string i in SettingsDlg.S.Redial)
			{
				if (i == s)
					return;
			}
			SettingsDlg.S.Redial.Insert(0, s);
		}

		/// <summary>
		/// Passed by OnButtonOK to MakeCall and cleared afterwards.
		/// </summary>
		public string WantedKST { get; set; }

		public bool UseKST { get; set; }

		/// <summary>
		/// Answers an offering main call or a waiting second call. While connected it opens the
		/// short-dial view. In any other state it opens that view with MakeCall as the wanted
		/// feature, so OnButtonOK dials.
		/// </summary>
		private void OnButtonCall(object sender, EventArgs e)
		{
			switch (MainLine.State)
			{
			case Line.TermStateEnum.Offering:
				MainLine.Answer(MainLine.MainCall);
				break;
			case Line.TermStateEnum.CallWaiting:
				MainLine.Answer(MainLine.EnqCall);
				break;
			case Line.TermStateEnum.Connected:
			case Line.TermStateEnum.ConnectedEC:
			case Line.TermStateEnum.ConnectedCC:
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.ShortDial);
				break;
			default:
				_wantedFeature = Behaviour.FeatureEnum.MakeCall;
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.ShortDial);
				mainDlg.redialBox.Focus();
				mainDlg.SetDefaultButton(mainDlg.btnOK1);
				break;
			}
		}

		/// <summary>
		/// Completes the feature chosen earlier. MakeCall and Transfer both go through MakeCall,
		/// which picks a call or a transfer by line state, and Conference calls SetupConference.
		/// Afterwards the wanted feature and the cost center are reset.
		/// </summary>
		private void OnButtonOK(object sender, EventArgs e)
		{
			switch (WantedFeature)
			{
			case Behaviour.FeatureEnum.MakeCall:
			case Behaviour.FeatureEnum.Transfer:
				MakeCall(mainDlg.redialBox.Text, WantedKST);
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.CallInfo1);
				break;
			case Behaviour.FeatureEnum.Conference:
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.CallInfo1);
				MainLine.SetupConference(mainDlg.redialBox.Text);
				break;
			case Behaviour.FeatureEnum.None:
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.CallInfo1);
				break;
			}			
			WantedFeature				= Behaviour.FeatureEnum.None;
			WantedKST					= string.Empty;
			mainDlg.kstBox.SelectedIndex = -1;
		}

		private void OnButtonHold(object sender, EventArgs e)
		{
			MainLine.Hold(MainLine.MainCall);
		}

		private void OnButtonUnhold(object sender, EventArgs e)
		{
			MainLine.UnHold(MainLine.MainCall);
		}

		/// <summary>
		/// Clears _autoClose, then acts by line state. It drops the main call in the plain states,
		/// the enquiry call in the EC and CC states and during call waiting, and the conference
		/// call when conferenced. In ConnectedEC it swaps instead, sending the command X when
		/// UseDropForSwapHold is set.
		/// </summary>
		private void OnButtonDrop(object sender, EventArgs e)
		{
			_autoClose = false;
			switch (MainLine.State) 
			{
			case Line.TermStateEnum.Dialing:
			case Line.TermStateEnum.Ringback:
			case Line.TermStateEnum.Busy:
			case Line.TermStateEnum.Connected:
			case Line.TermStateEnum.Held:
			case Line.TermStateEnum.Disconnected:
				MainLine.Drop(MainLine.MainCall);
				break;

			case Line.TermStateEnum.DialingEC:
			case Line.TermStateEnum.BusyEC:
			case Line.TermStateEnum.RingbackEC:
			case Line.TermStateEnum.HeldEC:
			case Line.TermStateEnum.DisconnectedEC:
			case Line.TermStateEnum.CallWaiting:
			case Line.TermStateEnum.ConnDisconn:
			case Line.TermStateEnum.DialingCC:
			case Line.TermStateEnum.BusyCC:
			case Line.TermStateEnum.RingbackCC:
			case Line.TermStateEnum.ConnectedCC:
			case Line.TermStateEnum.HeldCC:
			case Line.TermStateEnum.DisconnectedCC:
				MainLine.Drop(MainLine.EnqCall);
				break;

			case Line.TermStateEnum.ConnectedEC:
				if (SettingsDlg.S.GetNamedProperty("UseDropForSwapHold"))
				{
					MainLine.AddCommand("X");
				}
				else
				{
					MainLine.SwapHold();
				}
				break;
			case Line.TermStateEnum.Conferenced:
				MainLine.Drop(MainLine.ConfCall);
				break;
			}
		}

		/// <summary>
		/// While connected, opens short dial with Transfer wanted, so OK leads to SetupTransfer. In
		/// RingbackEC or ConnectedEC it calls CompleteTransfer(false).
		/// </summary>
		private void OnButtonTX(object sender, EventArgs e)
		{
			switch (MainLine.State)
			{
			case Line.TermStateEnum.Connected:
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.ShortDial);
				_wantedFeature = Behaviour.FeatureEnum.Transfer;
				mainDlg.redialBox.Focus();
				mainDlg.SetDefaultButton(mainDlg.btnOK1);
				break;
			case Line.TermStateEnum.RingbackEC:
			case Line.TermStateEnum.ConnectedEC:
				MainLine.CompleteTransfer(false);
				break;
			}
		}

		/// <summary>
		/// Same flow as OnButtonTX: while connected Transfer is also the wanted feature, and in the
		/// EC states CompleteTransfer is called with true.
		/// </summary>
		private void OnButtonConf(object sender, EventArgs e)
		{
			switch (MainLine.State) 
			{
			case Line.TermStateEnum.Connected:
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.ShortDial);
				_wantedFeature = Behaviour.FeatureEnum.Transfer;
				mainDlg.SetDefaultButton(mainDlg.btnOK1);
				mainDlg.btnOK1.Focus();
				break;
			case Line.TermStateEnum.RingbackEC:
			case Line.TermStateEnum.ConnectedEC:
				MainLine.CompleteTransfer(true);
				break;
			}
		}

		/// <summary>
		/// Shows a contact whose origin is Outlook or OutlookCSV; for any other origin it creates a
		/// contact from the call's data.
		/// </summary>
		private void OnButtonOutlook(object sender, EventArgs e)
		{
			if (MainLine.MainCall.Contact == null)
				return;
			Contact.OriginEnum o = MainLine.MainCall.Contact.Origin;
			if (o == Contact.OriginEnum.Outlook || o == Contact.OriginEnum.OutlookCSV)
			{
				OutlookHelper.ShowOutlookContact(MainLine.MainCall.Contact);
			}
			else
			{
				OutlookHelper.CreateOutlookContact(MainLine.MainCall.Contact);
			}
		}

		/// <summary>
		/// Keeps only one DialogTwix: opening a new one closes the previous one, and ProcessData
		/// sends TwixResult elements to the current one.
		/// </summary>
		private void OnButtonTwix(object sender, EventArgs e)
		{
			if (twixDialog != null)
				twixDialog.Close();
			twixDialog = new DialogTwix();
			twixDialog.Show();
		}

		private void OnButtonStarter(object sender, EventArgs e)
		{
			StartStarter(MainLine.MainCall);
		}
		private void OnButtonExcel(object sender, EventArgs e)
		{
			DialogExcel d = new DialogExcel(MainLine.MainCall.Contact);
			d.Show();
		}
			
		/// <summary>
		/// Identifies the line by user, else by default user, else by its Id in lower-case hex (Id
		/// 255 gives line="ff"). With no absence set it asks for times and a subject and sends an
		/// absence element; with one set it sends present="true" instead.
		/// </summary>
		public void SetAbsence(Line aLine)
		{
			string attr;
			if (!string.IsNullOrEmpty(aLine.User))
			{
				attr = string.Format("user=\"{0}\"", aLine.User);
			}
			else if (!string.IsNullOrEmpty(aLine.DefaultUser))
			{
				attr = string.Format("defaultUser=\"{0}\"", aLine.DefaultUser);
			}
			else
			{
				attr = string.Format("line=\"{0:x}\"", aLine.Id);
			}
			if (string.IsNullOrEmpty(aLine.Absence))
			{
				DialogAbsence d			= new DialogAbsence();
				d.Title					= Strings.Absence + ": " + aLine.DisplayName;
				d.ShowActivated			= true;
				d.Topmost				= true;
				d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				DateTime now			= System.DateTime.Now;
				DateTime endTime		= System.DateTime.Now + new TimeSpan(1, 0, 0);
				// Prefilled with now and one hour later, in the current culture's short date and
				// time formats; the text is sent as the user leaves it.
				d.timeStart.Text		= now.ToShortDateString() + " " + now.ToShortTimeString();
				d.timeEnd.Text			= endTime.ToShortDateString() + " " + endTime.ToShortTimeString();
				if (d.ShowDialog() == true)
				{
					// The subject is URI-escaped so quotes, ampersands, angle brackets and spaces
					// cannot break the XML attribute.
					string absence			= string.Format("<X-call><absence {0} start=\"{1}\" end=\"{2}\" subj=\"{3}\" /></X-call>", attr, d.timeStart.Text, d.timeEnd.Text, Uri.EscapeDataString(d.Subject.Text));
					Link.Send(absence);
				}
			}
			else
			{
				string absence			= string.Format("<X-call><absence {0} present=\"true\" /></X-call>", attr);
				Link.Send(absence);
			}
		}

		/// <summary>
		/// Strips callto: and tel: wherever they appear and removes slashes, then dials with no
		/// cost center and with the cost-center check on. Example: tel:044/1234567 becomes
		/// 0441234567.
		/// </summary>
		public void MakeCall(string number)
		{
			string s = number.Replace("callto:", "");
			s = s.Replace("tel:", "");
			s = s.Replace("/", "");
			MakeCall(s, string.Empty, false);
		}

		public void MakeCall(string number, string kst)
		{
			MakeCall(number, kst, false);
		}

		/// <summary>
		/// Chooses the action by line state. Idle or QueueCall starts a call; the dialing states
		/// send digits to the main or enquiry call; connected sets up a transfer; ringback ignores
		/// the number; any other state sends it as a raw command. Idle and connected run
		/// CheckForKST first unless kstNotNeeded is set.
		/// </summary>
		public void MakeCall(string number, string kst, bool kstNotNeeded)
		{
			if (MainLine == null)
				return;
			Log.W("MakeCall: {0} {1} {2} {3}", number, kst, kstNotNeeded, MainLine.State);

			if (string.IsNullOrEmpty(number))
				return;

			switch (MainLine.State)
			{
			case Line.TermStateEnum.QueueCall:	// fallthrough
			case Line.TermStateEnum.Idle:
				if (!kstNotNeeded && !CheckForKST(kst, number))
				{
					// in cluster phones you need to enter a costcenter first. The user is prompted to do so.
					return;
				}
				else
				{
					MainLine.MakeCall(number, kst);
				}
				break;
			case Line.TermStateEnum.Dialing:
				MainLine.Dial(MainLine.MainCall, number);
				break;
			case Line.TermStateEnum.DialingEC:
			case Line.TermStateEnum.DialingCC:
				MainLine.Dial(MainLine.EnqCall, number);
				break;
			case Line.TermStateEnum.Connected:
				if (!kstNotNeeded && !CheckForKST(kst, number))
				{
					// in cluster phones you need to enter a costcenter first. The user is prompted to do so.
					return;
				}
				else
				{
					MainLine.SetupTransfer(number, kst);
				}
				break;
			case Line.TermStateEnum.Ringback:
				// just ignore the call
				break;
			default:
				MainLine.AddCommand(number);
				break;
			}
		}
		/// <summary>
		/// Returns false, and opens the dial view with the number and a cost-center prompt, when
		/// forcecostcenter is set, no cost center was given and the number has at least MaxLenInt
		/// characters. OnButtonOK then dials again with WantedKST.
		/// </summary>
		private bool CheckForKST(string kst, string number)
		{
			if (SettingsDlg.S.GetNamedProperty("forcecostcenter") && string.IsNullOrEmpty(kst) && number.Length >= SettingsDlg.S.MaxLenInt)
			{
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.ShortDial);
				mainDlg.redialBox.Text = number;
				mainDlg.kstBox.Text = Strings.ForceCostcenter;
				WantedFeature = Behaviour.FeatureEnum.MakeCall;
				mainDlg.ShowDialog(xCallDlg.DisplayEnum.DialNumber);
				ShowApp(true, true, false);
				return false;
			}
			else
				return true;
		}

		/// <summary>
		/// Compares the squared distance with 100, so "moved" means more than 10 pixels. Example:
		/// offsets of 6 and 8 give 100, not moved; 7 and 8 give 113, moved.
		/// </summary>
		private bool HasMouseMoved()
		{
			System.Drawing.Point p		= System.Windows.Forms.Control.MousePosition;
			int dX						= p.X - _lastMousePoint.X;
			int dY						= p.Y - _lastMousePoint.Y;
			return (dX * dX + dY * dY) > 100;
		}

		/// <summary>
		/// Fills the StarterParameter template with call and contact data. The result opens in the
		/// browser, or is passed as arguments to StarterProgram, and then the call is marked as
		/// started. The access code is cut from the front of the dialable number: with code 0,
		/// 00441234567 becomes 0441234567. An empty template still runs after the message box.
		/// </summary>
		private void StartStarter(Call aCall)
		{
			string param				= SettingsDlg.S.StarterParameter;
			if (string.IsNullOrEmpty(param))
			{
				System.Windows.MessageBox.Show("no param set");
			}
			string number				= aCall.DialableNumber;
			if (number.IndexOf(Line.PBXAccessCode)==0)
			{
				number					= number.Remove(0, Line.PBXAccessCode.Length);
			}
			bool forUrl					= SettingsDlg.S.StarterUseBrowser;
			// Placeholders are replaced by plain text substitution, so any occurrence of a token
			// inside the template is replaced. STREETNUMBER goes first, as it holds NUMBER and STREET.
			param						= param.Replace("STREETNUMBER",	StarterValue(aCall.Contact.StreetNbr, forUrl));
			param						= param.Replace("ADDRESS",		StarterValue(MainLine.Address, forUrl));
			param						= param.Replace("NUMBER",		StarterValue(number, forUrl));
			param						= param.Replace("CANONICAL",	StarterValue(aCall.MainNumber, forUrl));
			param						= param.Replace("REDIR",		StarterValue(aCall.RedirData, forUrl));
			if (aCall.Contact != null)
			{
				param					= param.Replace("ZIP",			StarterValue(aCall.Contact.Zip, forUrl));
				param					= param.Replace("CITY",			StarterValue(aCall.Contact.City, forUrl));
				param					= param.Replace("COMPANY",		StarterValue(aCall.Contact.Company, forUrl));
				param					= param.Replace("FULLNAME",		StarterValue(aCall.Contact.FullName, forUrl));
				param					= param.Replace("FIRSTNAME",	StarterValue(aCall.Contact.FirstName, forUrl));
				param					= param.Replace("LASTNAME",		StarterValue(aCall.Contact.SecondName, forUrl));
				param					= param.Replace("STREET",		StarterValue(aCall.Contact.Street, forUrl));
				param					= param.Replace("IDENTITY",		StarterValue(aCall.Contact.EntryID, forUrl));
			}
			if (SettingsDlg.S.StarterUseBrowser)
			{
				param					= param.Replace("http://", "");
				Process.Start("http://" + param);
			}
			else
			{
				if (!string.IsNullOrEmpty(SettingsDlg.S.StarterProgram))
				{
					Process p			= new Process();
					p.StartInfo.FileName	= SettingsDlg.S.StarterProgram;
					p.StartInfo.Arguments	= param;
					p.StartInfo.UseShellExecute = true;
					p.Start();
				}
			}
			aCall.StarterStarted		= true;
		}

		/// <summary>
		/// A null or empty value becomes empty. For the browser the value is percent-encoded; for a
		/// program's arguments double quotes are removed, so a value cannot end a quoted argument.
		/// </summary>
		private static string StarterValue(string value, bool forUrl)
		{
			if (string.IsNullOrEmpty(value))
				return string.Empty;
			return forUrl ? Uri.EscapeDataString(value) : value.Replace("\"", "");
		}

		private void Application_Activated(object sender, EventArgs e)
		{
			ActivateApp();
		}

		private void Application_Deactivated(object sender, EventArgs e)
		{	
			DeactivateApp();
		}

		/// <summary>
		/// Builds the text of a missed-call note. A non-idle enquiry call wins over a non-idle main
		/// call; when both are idle, the journal entry supplies number, name and time. An empty
		/// number shows a placeholder. Without a name MissedCall gets number, month-day and short
		/// time; otherwise NamedMissedCall also gets the name and a line break.
		/// </summary>
		public string CallerInfo(JournalEntry entry)
		{
			string fullName, number;
			DateTime now	= System.DateTime.Now;

			Call aCall		= null;
			if (MainLine.EnqCall.State != CallStateEnum.IDLE)
			{
				aCall		= MainLine.EnqCall;
			}
			else if (MainLine.MainCall.State != CallStateEnum.IDLE)
			{
				aCall		= MainLine.MainCall;
			}
			if (aCall != null)
			{
				number		= aCall.MainNumber;
				fullName	= aCall.Contact.FullName;
			}
			else
			{
				number		= entry.Number;
				fullName	= entry.Name;
				// a missed call loaded from the server shows when it came, not when it is shown
				now			= entry.Time;
			}
			if (number == string.Empty)
			{
				number		= "<UNBEKANNT>";
			}
			string html;
			if (string.IsNullOrEmpty(fullName))
			{
				html		= string.Format(Strings.MissedCall, number, now.ToString("M"), now.ToString("t"));
			}
			else
			{
				html		= string.Format(Strings.NamedMissedCall, fullName, now.ToString("M"), now.ToString("t"), number, Environment.NewLine);
			}
			return html;
		}

		/// <summary>
		/// The short-dial index is the button name after btnSD, found through the menu's
		/// PlacementTarget: btnSD3 gives 3. The caption is refreshed only when the dialog returns
		/// true.
		/// </summary>
		private void SDItem_Change(object sender, RoutedEventArgs e)
		{
			System.Windows.Controls.MenuItem item			= sender as System.Windows.Controls.MenuItem;
			System.Windows.Controls.ContextMenu parent		= item.Parent as System.Windows.Controls.ContextMenu;
			System.Windows.Controls.Button b				= parent.PlacementTarget as System.Windows.Controls.Button;

			int num					= Convert.ToInt16(b.Name.Replace("btnSD", ""));

			DialogShortDial d		= new DialogShortDial(num);
			d.Topmost				= true;
			d.ShowActivated			= true;
			if (d.ShowDialog() == true)
			{
				b.Content			= SettingsDlg.S.Buttons[num].Name;
			}
		}
		/// <summary>
		/// Clears the button caption together with its stored name and number.
		/// </summary>
		private void SDItem_Delete(object sender, RoutedEventArgs e)
		{
			System.Windows.Controls.MenuItem item			= sender as System.Windows.Controls.MenuItem;
			System.Windows.Controls.ContextMenu parent		= item.Parent as System.Windows.Controls.ContextMenu;
			System.Windows.Controls.Button b				= parent.PlacementTarget as System.Windows.Controls.Button;

			int num					= Convert.ToInt16(b.Name.Replace("btnSD", ""));

			b.Content				= "";
			SettingsDlg.S.Buttons[num].Name = "";
			SettingsDlg.S.Buttons[num].Number = "";
		}

		/// <summary>
		/// Raised by DialogCCBS; passes the main call and 2 to CompleteCall.
		/// </summary>
		private void ccbs_OnCCBS(object sender, EventArgs e)
		{
			if (MainLine != null && MainLine.MainCall != null)
			{
				MainLine.CompleteCall(MainLine.MainCall, 2);
			}
		}
		/// <summary>
		/// Replaces the application resources for the chosen skin, then replaces the main window.
		/// The SDContext menu is taken from the old resources first and added to the new
		/// dictionary, so short-dial buttons keep their menu. WhiteGreen and Classic load from the
		/// assembly; any other name loads skins\&lt;name&gt;\resources.xaml relative to the working
		/// directory. On a load error the old resources stay.
		/// </summary>
		public void LoadXAML()
		{
			string SkinDir			= SettingsDlg.GetSkin();
			try
			{
				System.Windows.Controls.ContextMenu cm		= Current.Resources["SDContext"] as System.Windows.Controls.ContextMenu;
				ResourceDictionary resourceDictionary	= new ResourceDictionary();
				switch (SkinDir)
				{
				case "WhiteGreen":
					resourceDictionary.Source			= new Uri("/xCall;component/Resources/Skin/WhiteGreen/resources.xaml", UriKind.RelativeOrAbsolute);
					object o = resourceDictionary["LabelStyle"];
					resourceDictionary.Add("SDContext", cm);
					Current.Resources		= resourceDictionary;
					break;
				case "Classic":
					resourceDictionary.Source = new Uri("/xCall;component/Resources/Skin/Classic/resources.xaml", UriKind.RelativeOrAbsolute);
					resourceDictionary.Add("SDContext", cm);
					Current.Resources = resourceDictionary;
					break;
				default:
					using (XmlReader reader	= XmlReader.Create("skins\\" + SkinDir + "\\resources.xaml"))
					{
						Current.Resources	= (ResourceDictionary)XamlReader.Load(reader);
						Current.Resources.Add("SDContext", cm);
					}
					break;

				}
			}
			catch (Exception e)
			{
				Log.W(e.ToString());
			}

			// create a new main window, close the old one and then load the layout
			xCallDlg dlg			= MainWindow as xCallDlg;
			// The new window becomes MainWindow before the old one is closed with ForceClose set.
			MainWindow				= new xCallDlg();
			mainDlg					= (xCallDlg)MainWindow;
			if (dlg != null)
			{
				dlg.ForceClose		= true;
				dlg.Close();
			}
			mainDlg.LoadXAML(SkinDir);
		}

		/// <summary>
		/// Rebuilds every window from the settings. It saves the current geometry, reloads the skin
		/// and main window, wires the bar's button events, then recreates the busy indicator,
		/// journal and chat. Existing side windows are force-closed first, so only one of each
		/// exists.
		/// </summary>
		public void CreateWindows()
		{
			StoreWindowSettings();
			LoadXAML();

			mainDlg.OnButtonCall		+= new EventHandler(OnButtonCall);
			mainDlg.OnButtonOK			+= new EventHandler(OnButtonOK);
			mainDlg.OnButtonHold		+= new EventHandler(OnButtonHold);
			mainDlg.OnButtonUnhold		+= new EventHandler(OnButtonUnhold);
			mainDlg.OnButtonDrop		+= new EventHandler(OnButtonDrop);
			mainDlg.OnButtonTX			+= new EventHandler(OnButtonTX);
			mainDlg.OnButtonConf		+= new EventHandler(OnButtonConf);
			mainDlg.OnButtonOutlook		+= new EventHandler(OnButtonOutlook);
			mainDlg.OnButtonStarter		+= new EventHandler(OnButtonStarter);
			mainDlg.OnButtonTwix		+= new EventHandler(OnButtonTwix);
			mainDlg.OnButtonExcel		+= new EventHandler(OnButtonExcel);
			mainDlg.OnButtonQueue		+= new EventHandler<DictionaryEventArgs>(OnButtonQueue);

			// A stored position beyond the virtual screen's height or width resets to 100;
			// negative values are kept as they are.
			if (SettingsDlg.S.BarTop > SystemParameters.VirtualScreenHeight)
				SettingsDlg.S.BarTop	= 100;
			if (SettingsDlg.S.BarLeft > SystemParameters.VirtualScreenWidth)
				SettingsDlg.S.BarLeft	= 100;
			mainDlg.Top					= SettingsDlg.S.BarTop;
			mainDlg.Left				= SettingsDlg.S.BarLeft;

			if (BI!=null)	BI.ForceClose();
			BI							= new BusyIndicator();
			BI.Width					= SettingsDlg.S.BIWidth;
			BI.Height					= SettingsDlg.S.BIHeight;
			if (SettingsDlg.S.BITop > SystemParameters.VirtualScreenHeight)
				SettingsDlg.S.BITop		= 100;
			if (SettingsDlg.S.BILeft > SystemParameters.VirtualScreenWidth)
				SettingsDlg.S.BILeft	= 100;
			BI.Top						= SettingsDlg.S.BITop;
			BI.Left						= SettingsDlg.S.BILeft;
			BI.ShowActivated			= false;

			if (Journal!=null)	Journal.ForceClose();
			Journal						= new DialogJournal();
			Journal.Width				= SettingsDlg.S.JournalWidth;
			Journal.Height				= SettingsDlg.S.JournalHeight;
			if (SettingsDlg.S.JournalTop > SystemParameters.VirtualScreenHeight)
				SettingsDlg.S.JournalTop= 100;
			if (SettingsDlg.S.JournalLeft > SystemParameters.VirtualScreenWidth)
				SettingsDlg.S.JournalLeft = 100;
			Journal.Top					= SettingsDlg.S.JournalTop;
			Journal.Left				= SettingsDlg.S.JournalLeft;
			Journal.ShowActivated		= false;

			if (Chat!=null)	Chat.ForceClose();
			Chat						= new DialogChat();
			Chat.Width					= SettingsDlg.S.ChatWidth;
			Chat.Height					= SettingsDlg.S.ChatHeight;
			if (SettingsDlg.S.ChatTop > SystemParameters.VirtualScreenHeight)
				SettingsDlg.S.ChatTop	= 100;
			if (SettingsDlg.S.ChatLeft > SystemParameters.VirtualScreenWidth)
				SettingsDlg.S.ChatLeft	= 100;
			Chat.Top					= SettingsDlg.S.ChatTop;
			Chat.Left					= SettingsDlg.S.ChatLeft;
			Chat.ShowActivated			= false;

			// Only a busy indicator that is both visible and pinned is shown now; the other
			// windows wait for ShowApp.
			if (SettingsDlg.S.BIVisible && SettingsDlg.S.BIPinned)
			{
				BI.Show();
				BI.Topmost				= true;
			}
		}

		/// <summary>
		/// A null or empty title shows DefaultTitle, or xCall when that is empty, on the main
		/// window and in the tray tooltip. A given title goes to the main window only. The tooltip
		/// text is cut to 60 characters plus three dots, so it never exceeds 63.
		/// </summary>
		public void SetTitle(string title)
		{
			if (string.IsNullOrEmpty(title))
			{
				if (mainDlg.windowTitle != null)
					mainDlg.windowTitle.Content		= DefaultTitle;
				if (string.IsNullOrEmpty(DefaultTitle))
					DefaultTitle					= "xCall";
				mainDlg.Title						= DefaultTitle;
				string s							= "xCall " + Version + "\r\n" + DefaultTitle;
				if (s.Length > 60)
				{
					s = s.Substring(0, 60) + "...";
				}
				_notifyIcon.Text					= s;
			}
			else
			{
				if (mainDlg.windowTitle != null)
					mainDlg.windowTitle.Content		= title;
				mainDlg.Title						= title;
			}
		}
		/// <summary>
		/// Exit handler. OnShutdown runs only for exit code 0, so the Shutdown(1) of a second
		/// instance skips it.
		/// </summary>
		private void Shutdown(object sender, System.Windows.ExitEventArgs e)
		{
			Log.W("Shutting down: {0}", e.ApplicationExitCode);
			if (e.ApplicationExitCode == 0)
			{
				OnShutdown();
			}
		}

		/// <summary>
		/// Logoff or system shutdown runs the same cleanup; the flag inside OnShutdown keeps it
		/// from running twice.
		/// </summary>
		private void Application_SessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
		{
			Log.W("Session ending");
			OnShutdown();
		}

		/// <summary>
		/// Runs once per process. It sends the absence macro, logs an auto-agent out, saves window
		/// geometry and settings, releases OutlookHelper when available, closes all windows and
		/// disposes the tray icon. The numbered log lines mark each step's progress.
		/// </summary>
		private void OnShutdown()
		{
			if (_isShuttingDown)
				return;
			_isShuttingDown						= true;
			Log.W("1");
			if (MainLine != null && !string.IsNullOrEmpty(SettingsDlg.S.Abwesenheitsmakro))
			{
				MainLine.AddCommand(SettingsDlg.S.Abwesenheitsmakro);
			}
			Log.W("2");
			if (SettingsDlg.S.AutoAgent && MainLine != null && MainLine.IsAgent && MainLine.AgentState != Line.AgentStateEnum.LoggedOut)
			{
				MainLine.SetAgentState(Line.AgentStateEnum.LoggedOut, "");
			}
			Log.W("3");
			if (SettingsDlg.S != null)
			{
				Log.W("4");
				try
				{
					StoreWindowSettings();
					SettingsDlg.Save();
				}
				catch (Exception e)
				{
					Log.W(e.Message);
				}
				Log.W("5");

				if (SettingsDlg.S.OutlookAvailable)
				{
					OutlookHelper.Release();
				}
				Log.W("6");

				SettingsDlg.Instance.ForceClose();
			}
			if (BI!=null)		BI.ForceClose();
			if (Journal!=null)	Journal.ForceClose();
			if (Chat != null)	Chat.ForceClose();
			if (_notifyIcon!=null) _notifyIcon.Dispose();
			Log.W("7");
		}

		
		/// <summary>
		/// For a call whose owner's PBX is Line.PBXEnum.Aastra and that has a contact, opens a
		/// short connection to the phone's IP on port 80. It posts a text screen with the full
		/// caller ID and a 5-second timeout, titled one way while offering and another otherwise.
		/// Content-Length is the character count of the body.
		/// </summary>
		private void SetAastraDisplay(Call aCall)
		{
			if (aCall.Owner.PBX == Line.PBXEnum.Aastra)
			{
				if (aCall.Contact != null)
				{
					string title			= "Verbunden";
					if (aCall.State == CallStateEnum.OFFERING)		title = "Ruft an";

					if (_aastraLink == null)
						_aastraLink = new IPLink(null);
					_aastraLink.Connect(aCall.Owner.PhoneIP, 80);
					string show				= string.Format(
												"xml=<AastraIPPhoneTextScreen Timeout=\"5\" allowDrop=\"yes\"><Title>{0}</Title><Text>{1}</Text></AastraIPPhoneTextScreen>\n",
														title, aCall.FullCallerID);
					string s				= string.Format(
												"POST / HTTP/1.1\r\nHost: {0}\r\nReferer: {1}\r\nContent-Type: text/xml\r\nConnection: Keep-Alive\r\nContent-Length: {2}\r\n\r\n{3}",
														aCall.Owner.PhoneIP, _aastraLink.OwnIP, show.Length, show);
					_aastraLink.SendWithNull(s);
					_aastraLink.Close();
				}
			}
		}
	}
}
