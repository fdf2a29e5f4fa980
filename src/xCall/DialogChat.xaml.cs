/*
 * Runs a tabbed chat window. ReadXML takes each incoming chat node, routes its line to the first
 * tab (shout), the selected tab (echo) or a per-sender tab created on demand, and may bring the
 * window forward. Pressing Return in txtLine sends an X-call chat element through MyApp.Link, and
 * closing a tab sends the disconnect marker to that peer. Closing or minimizing only hides the
 * window and stamps _lastClose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Collections.Generic;                   
using System.Xml;
using System.Web;
using System.Windows.Threading;		
using System.Timers;

namespace xCall {
	/// <summary> Interaction logic for DialogChat.xaml </summary>

	public partial class DialogChat : WindowTemplate
	{


		/// <summary>
		/// Time the window was last hidden. The initial value lies far in the future, so until the
		/// first hide every incoming message brings the window forward.
		/// </summary>
		private DateTime _lastClose = new DateTime(2099,12,31);
		/// <summary>
		/// Sent as chat text to end a conversation. On receipt, AddLine shows Strings.ChatClosed
		/// and disables the tab instead of printing this text.
		/// </summary>
		private const string  DisconnectMsg  = "***GT_DISCONNECTS***";

		public DialogChat()
		{
			this.InitializeComponent();
		}

		private App MyApp
		{
			get {return (App)Application.Current;}
		}


		private void Window_Initialized(object sender, EventArgs e)
		{
		  // Creates the first tab, which gets no close button and is skipped by FindItem. Shouts
		  // land here, and text typed here is sent without a receiver.
		  AddHeader("Allgemein");
		
		}

		public void ReadXML(XmlNode node)
		{
			string sender = "";
			string text   = "";
			bool shout    = false;
			bool echo     = false;
			
			XmlAttributeCollection xpa = node.Attributes;
			
			XmlAttribute xp;
			
			xp = (XmlAttribute) xpa.GetNamedItem("sender");
			if (xp != null)
				sender = Uri.UnescapeDataString(xp.Value);
			
			xp = (XmlAttribute) xpa.GetNamedItem("text");
			if (xp != null)
				text = Uri.UnescapeDataString(xp.Value);
				
			xp = (XmlAttribute) xpa.GetNamedItem("shout");
			if (xp != null)
				shout = xp.Value == "true";
				
			xp = (XmlAttribute) xpa.GetNamedItem("echo");
			if (xp != null)
				echo = xp.Value == "true";
				
			TabItem    ti;
			TextBox    dial;
			
			if (shout)
			{
				ti = tabControl.Items[0] as TabItem;
				dial = ti.Content as TextBox;
				AddLine(dial,  text,  sender);
				
			}
			else if (echo)
			{
				// just add to current chat
				AddLine(null,text,sender);
			}
			else
			{
			  // Private messages go to the sender's tab. When none exists, AddHeader creates it
			  // with a close button and shows the window.
			  ti = FindItem(sender);
			  
			  if (ti == null)
					dial   = AddHeader(sender);
				else
				  dial = ti.Content as TextBox;
				
	
		
			  AddLine(dial, text,sender);
			}
        
      // refresh dialog
      
      bool doFront = false;
      
      // The window comes forward if it was hidden more than 15 minutes ago. Hidden at 10:00, a
      // message at 10:10 leaves it hidden, but one at 10:20 shows it.
      if (DateTime.Now > _lastClose)
         doFront = ((DateTime.Now - _lastClose).TotalMinutes > 15);
      else
         doFront = true;
           
		  if (doFront)
		  {
			Topmost = true;
			Show();
		  }	
		}

		

		private TabItem FindItem(string name)
		{
		   // Starts at 1 so the first tab is never matched. The match uses the header StackPanel's
		   // Tag, which AddHeader sets.
		   for (int i=1; i< tabControl.Items.Count; i++)
		   {
		     TabItem ti = tabControl.Items[i] as TabItem;
		     
		     StackPanel tsp = ti.Header as StackPanel;
		    
		     if (tsp.Tag.ToString() == name)
		       return ti;
		   }
		   
		   return null;

		}


		private void AddLine(TextBox tb, string text, string sender)
		{
		  // A null box means the selected tab. A disconnect marker aimed there is dropped, so it
		  // cannot disable whichever chat happens to be open.
		  if (tb == null && text == DisconnectMsg)
				return;
			
			if (tb == null)
				tb = tabControl.SelectedContent as TextBox;

      if (text == DisconnectMsg)
			{
				tb.Text = tb.Text  + Strings.ChatClosed   + "\r\n";
				tb.IsEnabled = false; 
			}
			else
				tb.Text = tb.Text  + sender + ": "+ text +"\r\n";
			
			tb.ScrollToEnd();
		}


		public TextBox AddHeader (string name)
		{
		   TabItem ti = FindItem(name);
		   
		   if (ti != null)
				return ti.Content as TextBox;
		   		   
		   
			// add new header
			// ---------------
			
		   ti = new TabItem();
      	   ti.Height       = Double.NaN;
      	   ti.Tag          = name;
      	   
           StackPanel sp   = new StackPanel();
           sp.Orientation  = Orientation.Horizontal;
           
           Label lab       = new Label();
           lab.Content     = name;
           sp.Children.Add(lab);
           
           // Every tab but the first gets a close button. Opening such a tab also marks the chat
           // visible and shows the window.
           if (tabControl.Items.Count != 0)
           {
             Button but      = new Button();
             but.Content     = "x";
             but.Height      = 15;
             but.BorderBrush = System.Windows.Media.Brushes.Transparent;
             but.FontFamily  = new System.Windows.Media.FontFamily("Tahoe");
             but.FontSize    = 9;
             sp.Children.Add(but);
             but.Click += new RoutedEventHandler(this.TabClose);
             
             SettingsDlg.S.ChatVisible = true;
             Show();
             txtLine.Focus(); 
           }
           
           // The name is stored on both the StackPanel (read by FindItem) and the TabItem (read by
           // TabClose and txtLine_KeyUp).
           sp.Tag = name;
           
           ti.Header       = sp;
           
           
           TextBox tb      = new TextBox();
           
           tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
					 tb.Background   = System.Windows.Media.Brushes.White;   
					 tb.IsReadOnly			= true;           	 
           
           ti.Content      = tb;
           
           tabControl.Items.Add(ti); 
           tabControl.SelectedItem = ti;
           
           return tb;
		}

		private void TabClose(object sender, RoutedEventArgs e)
		{
		   Button      bu = sender as Button;
		   StackPanel  tsp= bu.Parent as StackPanel;
		   TabItem     ti = tsp.Parent as TabItem;
		   string      nam= ti.Tag as string;
		   TextBox     dlg= ti.Content as TextBox;
		   
		   // A disabled box means the peer already disconnected, so no quit message is sent back.
		   if (dlg.IsEnabled)
		   {
		   
     		 // send quit message
     		 //-------------------
    
     		 string receiver = string.Format("receiver=\"{0}\"", Uri.EscapeDataString(nam ?? ""));
    
     		 string str = string.Format("<X-call><chat {0} text=\"{1}\" /></X-call>", receiver, DisconnectMsg);
    
     		 MyApp.Link.Send(str);
     	}
			
			tabControl.Items.Remove(ti);			
		}



		private void txtLine_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if ( e.Key == Key.Return )
			{

		   string receiver = "";

		   // The first tab sends with no receiver attribute. Other tabs address their Tag name,
		   // or, if disabled, only print Strings.ChatClosed and send nothing.
		   if (tabControl.SelectedIndex == 0)
		   {
		   }	
		   else
		   {
		   
			TabItem     ti  = tabControl.SelectedItem as TabItem;
		    TextBox     dlg = ti.Content      as TextBox;
		   
		    if (dlg.IsEnabled)
		    {
		     string name = ti.Tag.ToString();
 		     receiver = string.Format("receiver=\"{0}\"", Uri.EscapeDataString(name));
 		   }
 		   else
 		   {
				dlg.Text = dlg.Text  + Strings.ChatClosed  + "\r\n";
				dlg.ScrollToEnd();
				return;
 		   }
 		   
 		  }
		      
				string str = string.Format("<X-call><chat {0} text=\"{1}\" /></X-call>", receiver,  Uri.EscapeDataString(txtLine.Text ?? ""));

				MyApp.Link.Send(str);
				txtLine.Text = "";

			}
		}
		
		private void Move(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.DragMove();
		}

		protected override void OnMinimize()
		{
			SettingsDlg.S.ChatVisible = false;
			_lastClose                = DateTime.Now;
			Hide();
		}

		protected override void WindowTemplate_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Unless _forceClose is set, closing is cancelled and the window hidden, which keeps
			// its tabs and history for later messages.
			if (! _forceClose)
			{
				e.Cancel            = true;
				_lastClose          = DateTime.Now;
				Hide();
				SettingsDlg.S.ChatVisible = false;
			}
		}

		private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			txtLine.Focus();
		}

		private void Window_Activated(object sender, EventArgs e)
		{
			txtLine.Focus();
		}


	}
}
