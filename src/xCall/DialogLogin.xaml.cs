using System.Windows;

namespace xCall
{
	/// <summary>
	/// Asks for the login name when the ForceLogin property is set.
	/// </summary>
	public partial class DialogLogin : WindowTemplate
	{
		public DialogLogin()
		{
			InitializeComponent();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
