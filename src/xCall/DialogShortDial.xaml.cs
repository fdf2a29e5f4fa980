using System.Windows;

namespace xCall
{
	/// <summary>
	/// Edits name and number of short-dial button n (SettingsDlg.S.Buttons[n]).
	/// </summary>
	public partial class DialogShortDial : WindowTemplate
	{
		int _n;

		public DialogShortDial(int n)
		{
			InitializeComponent();
			_n				= n;
			txtName.Text	= SettingsDlg.S.Buttons[n].Name;
			txtNumber.Text	= SettingsDlg.S.Buttons[n].Number;
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			SettingsDlg.S.Buttons[_n].Name		= txtName.Text;
			SettingsDlg.S.Buttons[_n].Number	= txtNumber.Text;
			DialogResult = true;
		}
	}
}
