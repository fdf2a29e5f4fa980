using System.Windows;

namespace xCall
{
	/// <summary>
	/// Start, end and subject of an absence. App.SetAbsence fills and reads the fields.
	/// </summary>
	public partial class DialogAbsence : WindowTemplate
	{
		public DialogAbsence()
		{
			InitializeComponent();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
