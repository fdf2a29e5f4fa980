using System.Windows;

namespace xCall
{
	/// <summary>
	/// Asks for one line of text; the caller sets txtText and reads txtEntry.
	/// </summary>
	public partial class DialogSimpleEntry : WindowTemplate
	{
		public DialogSimpleEntry()
		{
			InitializeComponent();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
