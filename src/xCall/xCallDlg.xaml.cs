/*
 * Runs the main WPF bar. LoadXAML optionally swaps in a skin, finds the named elements and wires
 * their clicks. The click handlers turn each button's Tag, a feature, into one of the public
 * OnButton events, or start a short dial themselves. UpdateDisplay reads the main line's state and
 * looks up its Behaviour row, which decides what the four call buttons do and which tool buttons
 * appear. ShowDialog switches between panels. Two one-second timers refresh the title and the
 * queue once started, and closing only hides the bar unless ForceClose is set. LoadXAML has to run
 * first, since the short-dial and queue arrays are filled only there.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;

namespace xCall
{
	/// <summary>
	/// The main bar. Its layout is the compiled one (xCallDlg.xaml) or, for a custom skin,
	/// skins\&lt;skin&gt;.xaml; LoadXAML looks up the named elements of either and hooks them.
	/// </summary>
	public partial class xCallDlg : WindowTemplate
	{
		/// <summary>
		/// In ShowDialog, Buttons shows only the short-dial grid, DialNumber only the dial panel,
		/// CallInfo1 only the info panel, and ShortDial shows both the dial panel and the grid.
		/// </summary>
		public enum DisplayEnum { Buttons, DialNumber, CallInfo1, ShortDial }

		public event EventHandler OnButtonCall;
		public event EventHandler OnButtonOK;
		public event EventHandler OnButtonHold;
		public event EventHandler OnButtonUnhold;
		public event EventHandler OnButtonDrop;
		public event EventHandler OnButtonTX;
		public event EventHandler OnButtonConf;
		public event EventHandler OnButtonOutlook;
		public event EventHandler OnButtonStarter;
		public event EventHandler OnButtonTwix;
		public event EventHandler OnButtonExcel;
		public event EventHandler<DictionaryEventArgs> OnButtonQueue;

		/// <summary>
		/// Set up here but not started; a forced close stops both.
		/// </summary>
		public DispatcherTimer TitleTimer = new DispatcherTimer();
		public DispatcherTimer QueueTimer = new DispatcherTimer();

		/// <summary>
		/// Slot i holds the button named btnSD + i or btnQueue + i, or null when the layout lacks
		/// it.
		/// </summary>
		private Button[] _sd = new Button[12];
		private Button[] _queue = new Button[5];

		/// <summary>
		/// Closing only hides the bar unless this is set.
		/// </summary>
		public new bool ForceClose
		{
			get { return _forceClose; }
			set { _forceClose = value; }
		}

		private static App MyApp { get { return App.Current as App; } }

		public xCallDlg()
		{
			InitializeComponent();
			TitleTimer.Interval = TimeSpan.FromSeconds(1);
			TitleTimer.Tick += new EventHandler(TitleTimer_Tick);
			QueueTimer.Interval = TimeSpan.FromSeconds(1);
			QueueTimer.Tick += new EventHandler(QueueTimer_Tick);
		}

		public void LoadXAML(string skin)
		{
			// A null skin or the two built-in names keep the compiled layout.
			if (skin != null && skin != "Classic" && skin != "WhiteGreen")
			{
				try
				{
					using (XmlReader reader = XmlReader.Create("skins\\" + skin + ".xaml"))
					{
						// If loading fails, the error is only logged and Content keeps the current
						// layout, so the lookups below run against that.
						Content = XamlReader.Load(reader);
					}
				}
				catch (Exception e)
				{
					Log.W(e);
				}
			}

			// Elements missing from a custom layout stay null and are skipped.
			FrameworkElement root = Content as FrameworkElement;
			// Content must be a FrameworkElement at this point, or every lookup fails.
			windowTitle	= root.FindName("windowTitle") as Label;
			infoPanel	= root.FindName("infoPanel") as StackPanel;
			dialPanel	= root.FindName("dialPanel") as StackPanel;
			sdPanel		= root.FindName("sdPanel") as UniformGrid;
			callInfo1	= root.FindName("callInfo1") as TextBlock;
			callInfo2	= root.FindName("callInfo2") as TextBlock;
			redialBox	= root.FindName("redialBox") as ComboBox;
			kstBox		= root.FindName("kstBox") as ComboBox;
			if (kstBox != null)
				kstBox.SelectionChanged += new SelectionChangedEventHandler(kstBox_SelectionChanged);

			btnCall		= HookButton("btnCall", Feature_Click);
			btnDrop		= HookButton("btnDrop", Feature_Click);
			btnTX		= HookButton("btnTX", Feature_Click);
			btnConf		= HookButton("btnConf", Feature_Click);
			btnOutlook	= HookButton("btnOutlook", Feature_Click);
			btnTwix		= HookButton("btnTwix", Feature_Click);
			btnStarter	= HookButton("btnStarter", Feature_Click);
			btnExcel	= HookButton("btnExcel", Feature_Click);
			btnOK		= HookButton("btnOK", OK_Click);
			btnOK1		= HookButton("btnOK1", OK_Click);
			// The four call buttons start hidden, as None, until UpdateDisplay gives them the
			// features of the line state, while the tool buttons keep fixed features.
			SetFeature(btnCall, Behaviour.FeatureEnum.None);
			SetFeature(btnDrop, Behaviour.FeatureEnum.None);
			SetFeature(btnTX, Behaviour.FeatureEnum.None);
			SetFeature(btnConf, Behaviour.FeatureEnum.None);
			SetFeature(btnOutlook, Behaviour.FeatureEnum.Outlook);
			SetFeature(btnTwix, Behaviour.FeatureEnum.Twixtel);
			SetFeature(btnStarter, Behaviour.FeatureEnum.Starter);
			SetFeature(btnExcel, Behaviour.FeatureEnum.Excel);
			// OK stays hidden until a line state names it as default.
			Show(btnOK, false);

			for (int i = 0; i < _sd.Length; i++)
			{
				// For example, i = 3 looks up "btnSD3", and SD_Click later parses the 3 back out
				// of the name.
				_sd[i] = HookButton("btnSD" + i, SD_Click);
				if (_sd[i] != null)
					_sd[i].ContextMenu = Application.Current.Resources["SDContext"] as ContextMenu;
			}
			for (int i = 0; i < _queue.Length; i++)
			{
				_queue[i] = HookButton("btnQueue" + i, Queue_Click);
			}

			// With no main line, UpdateDisplay stops after the queue, leaving the initial features
			// set above.
			UpdateDisplay();
			ShowDialog(DisplayEnum.Buttons);
		}

		private Button HookButton(string name, RoutedEventHandler click)
		{
			// Searches the current Content, so a skin's own buttons are the ones hooked.
			Button b = (Content as FrameworkElement).FindName(name) as Button;
			if (b != null)
				b.Click += click;
			return b;
		}

		public void ShowDialog(DisplayEnum display)
		{
			// A value outside the enum shows only the short-dial grid, because none of the flags
			// match except sd when it is Buttons or ShortDial.
			bool dial	= display == DisplayEnum.DialNumber || display == DisplayEnum.ShortDial;
			bool sd		= display == DisplayEnum.Buttons || display == DisplayEnum.ShortDial;
			Show(infoPanel, display == DisplayEnum.CallInfo1);
			Show(dialPanel, dial);
			Show(sdPanel, sd);
			if (sd)
			{
				for (int i = 0; i < _sd.Length; i++)
				{
					// Only as many buttons as there are configured entries show; with 5 entries,
					// btnSD5 to btnSD11 are collapsed.
					Show(_sd[i], i < SettingsDlg.S.Buttons.Length);
					if (_sd[i] != null && i < SettingsDlg.S.Buttons.Length)
						_sd[i].Content = SettingsDlg.S.Buttons[i].Name;
				}
			}
			if (dial && redialBox != null)
			{
				// the redial list may have grown or been reloaded; keep what is typed
				string text				= redialBox.Text;
				redialBox.ApplyTemplate();	// so that Focus() reaches its text box at once
				redialBox.ItemsSource	= SettingsDlg.S.Redial;
				redialBox.Items.Refresh();
				redialBox.Text			= text;
			}
		}

		public void UpdateDisplay()
		{
			UpdateQueue();
			Line line = MyApp.MainLine;
			if (line == null)
				return;

			// The line state, cast to int, indexes the Behaviour table, so the table needs a row
			// for every state.
			Behaviour b = Behaviour.Features[(int)line.State];
			SetCallInfo(callInfo1, line.MainCall);
			SetCallInfo(callInfo2, line.EnqCall);
			SetFeature(btnCall, b.Feature1);
			SetFeature(btnDrop, b.Feature2);
			SetFeature(btnTX, b.Feature3);
			SetFeature(btnConf, b.Feature4);
			Show(btnOK, b.DefaultButton == "btnOK");
			Show(btnOutlook, b.UseOutlook && SettingsDlg.S.OutlookAvailable);
			Show(btnTwix, b.UseTwix && SettingsDlg.S.TwixtelLicensed);
			Show(btnStarter, b.UseStarter && SettingsDlg.S.StarterAvailable);
			Show(btnExcel, b.UseExcel && SettingsDlg.S.ExcelPhonebookAvailable());
			// If no element has the state's default name, null is passed and every button loses
			// IsDefault.
			SetDefaultButton((Content as FrameworkElement).FindName(b.DefaultButton) as Button);

			if (kstBox != null)
			{
				kstBox.ItemsSource = Kostenstelle.List;
				kstBox.Items.Refresh();
				Show(kstBox, MyApp.UseKST);
			}
		}

		public void SetDefaultButton(Button button)
		{
			// Only these six take part; Enter presses whichever one is left with IsDefault set.
			foreach (Button b in new Button[] { btnCall, btnDrop, btnOK, btnTX, btnConf, btnOK1 })
			{
				if (b != null)
					b.IsDefault = (b == button);
			}
		}

		private void UpdateQueue()
		{
			Line line = MyApp.MainLine;
			for (int i = 0; i < _queue.Length; i++)
			{
				if (_queue[i] == null)
					continue;
				Show(_queue[i], SettingsDlg.S.QueueLicensed);
				// A busy slot shows the caller and the call's age, for example "Name 0:01:05" for
				// 65 seconds; an idle or missing call blanks the text.
				Call c = (line != null) ? line.QueueCall(i) : null;
				if (c != null && c.State != CallStateEnum.IDLE)
					_queue[i].Content = c.FriendlyCallerID() + " " + Duration(c.Age());
				else
					_queue[i].Content = "";
			}
		}

		private static void SetCallInfo(TextBlock t, Call c)
		{
			if (t == null)
				return;
			// The call must not be null; an idle call clears the text and collapses the block.
			t.Text = (c.State == CallStateEnum.IDLE) ? "" : c.StateString() + ": " + c.FullCallerID;
			Show(t, c.State != CallStateEnum.IDLE);
		}

		private static void SetFeature(Button b, Behaviour.FeatureEnum f)
		{
			if (b == null)
				return;
			// Feature_Click reads this Tag to choose the event.
			b.Tag		= f;
			// FeatureNames is indexed by the feature's int value.
			b.Content	= Behaviour.FeatureNames[(int)f];
			Show(b, f != Behaviour.FeatureEnum.None);
		}

		private static void Show(UIElement e, bool visible)
		{
			if (e != null)
				e.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		}

		private static string Duration(int seconds)
		{
			// The format drops whole days: 3725 seconds gives "1:02:05", but 90000 seconds gives
			// "1:00:00".
			return TimeSpan.FromSeconds(seconds).ToString(@"h\:mm\:ss");
		}

		private void Feature_Click(object sender, RoutedEventArgs e)
		{
			EventHandler h = null;
			// A feature not listed here, such as None, leaves the handler null, so the click
			// raises nothing.
			switch ((Behaviour.FeatureEnum)(sender as Button).Tag)
			{
			case Behaviour.FeatureEnum.MakeCall:
			case Behaviour.FeatureEnum.Answer:
			case Behaviour.FeatureEnum.AnswerCW:
				h = OnButtonCall;
				break;
			case Behaviour.FeatureEnum.Drop:
			case Behaviour.FeatureEnum.CancelTX:
			case Behaviour.FeatureEnum.EndCW:
			case Behaviour.FeatureEnum.SwapCalls:	// App swaps on drop in ConnectedEC
				h = OnButtonDrop;
				break;
			case Behaviour.FeatureEnum.Transfer:
				h = OnButtonTX;
				break;
			case Behaviour.FeatureEnum.Conference:
				h = OnButtonConf;
				break;
			case Behaviour.FeatureEnum.Hold:
				h = OnButtonHold;
				break;
			case Behaviour.FeatureEnum.UnHold:
				h = OnButtonUnhold;
				break;
			case Behaviour.FeatureEnum.Outlook:
				h = OnButtonOutlook;
				break;
			case Behaviour.FeatureEnum.Starter:
				h = OnButtonStarter;
				break;
			case Behaviour.FeatureEnum.Twixtel:
				h = OnButtonTwix;
				break;
			case Behaviour.FeatureEnum.Excel:
				h = OnButtonExcel;
				break;
			}
			if (h != null)
				h(this, EventArgs.Empty);
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			if (OnButtonOK != null)
				OnButtonOK(this, EventArgs.Empty);
		}

		private void Queue_Click(object sender, RoutedEventArgs e)
		{
			if (OnButtonQueue != null)
				OnButtonQueue(this, new DictionaryEventArgs("btn", (sender as Button).Name.Replace("btnQueue", "")));
		}

		private void SD_Click(object sender, RoutedEventArgs e)
		{
			Button b	= sender as Button;
			// The name gives the index; the button is visible only when that index exists in
			// Buttons.
			int i		= int.Parse(b.Name.Replace("btnSD", ""));
			// An empty slot opens a dialog to define it and relabels the button on OK; a defined
			// slot dials at once.
			if (string.IsNullOrEmpty(SettingsDlg.S.Buttons[i].Number))
			{
				DialogShortDial d	= new DialogShortDial(i);
				d.Topmost			= true;
				if (d.ShowDialog() == true)
					b.Content		= SettingsDlg.S.Buttons[i].Name;
			}
			else
			{
				MyApp.MakeCall(SettingsDlg.S.Buttons[i].Number);
			}
		}

		private void kstBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Clearing the selection leaves WantedKST as it was.
			Kostenstelle k = kstBox.SelectedItem as Kostenstelle;
			if (k != null)
				MyApp.WantedKST = k.Number;
		}

		private void TitleTimer_Tick(object sender, EventArgs e)
		{
			// Needs a main line whenever the timer runs.
			MyApp.SetTitle(MyApp.DefaultTitle + "  " + Duration(MyApp.MainLine.MainCall.Age()));
		}

		private void QueueTimer_Tick(object sender, EventArgs e)
		{
			UpdateQueue();
		}

		protected override void WindowTemplate_Closing(object sender, CancelEventArgs e)
		{
			if (!_forceClose)
			{
				// Cancelling keeps the same window alive so it can be shown again.
				e.Cancel = true;
				Hide();
			}
			else
			{
				// The timers are stopped only on a real close.
				TitleTimer.Stop();
				QueueTimer.Stop();
			}
		}
	}
}
