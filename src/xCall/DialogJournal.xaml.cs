using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace xCall
{
	/// <summary>
	/// The call journal over SettingsDlg.S.Journal. Closing only hides it.
	/// </summary>
	public partial class DialogJournal : WindowTemplate
	{
		public DialogJournal()
		{
			InitializeComponent();
			GridView gv			= myList.View as GridView;
			gv.Columns[0].Width	= SettingsDlg.S.JournalHeader0;
			gv.Columns[1].Width	= SettingsDlg.S.JournalHeader1;
			gv.Columns[2].Width	= SettingsDlg.S.JournalHeader2;
			gv.Columns[3].Width	= SettingsDlg.S.JournalHeader3;
			gv.Columns[4].Width	= SettingsDlg.S.JournalHeader4;
			myList.ItemsSource	= SettingsDlg.S.Journal;
		}

		/// <summary>
		/// The number of the selected entry, or null.
		/// </summary>
		public string GetHighlighted()
		{
			JournalEntry entry = myList.SelectedItem as JournalEntry;
			return entry != null ? entry.Number : null;
		}

		private void myList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			JournalEntry entry = myList.SelectedItem as JournalEntry;
			if (entry != null)
				(App.Current as App).MakeCall(entry.Number);
		}

		protected override void WindowTemplate_Closing(object sender, CancelEventArgs e)
		{
			if (!_forceClose)
			{
				e.Cancel = true;
				Hide();
				SettingsDlg.S.JournalVisible = false;
			}
		}
	}
}
