using System.Windows;

namespace xCall
{
	/// <summary>
	/// Offers to dial a call that did not come about.
	/// </summary>
	public partial class DialogReminder : WindowTemplate
	{
		public DialogReminder()
		{
			InitializeComponent();
		}

		public string Number { get; set; }

		public string Message
		{
			get { return txtMessage.Text; }
			set { txtMessage.Text = value; }
		}

		private void btnYes_Click(object sender, RoutedEventArgs e)
		{
			(App.Current as App).MakeCall(Number);
			Close();
		}

		private void btnNo_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
