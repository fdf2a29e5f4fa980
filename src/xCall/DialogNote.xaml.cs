using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace xCall
{
	/// <summary>
	/// A note for a missed call, one per number. Its NoteData is kept in SettingsDlg.S.Notes.
	/// </summary>
	public partial class DialogNote : Window
	{
		/// <summary>
		/// Saved in Settings.Notes, so XmlSerializer needs the public parameterless constructor.
		/// </summary>
		public class NoteData
		{
			public JournalEntry LastEntry { get; set; }
			public double Top { get; set; }
			public double Left { get; set; }
		}

		static Dictionary<string, DialogNote> _open = new Dictionary<string, DialogNote>();

		NoteData _data;

		DialogNote(NoteData data, string text)
		{
			InitializeComponent();
			_data		= data;
			Top			= data.Top;
			Left		= data.Left;
			txtInfo.Text = text;
		}

		public static void AddNote(JournalEntry entry)
		{
			string text = (App.Current as App).CallerInfo(entry);
			DialogNote note;
			if (_open.TryGetValue(entry.Number, out note))
			{
				// a further missed call from the same number updates its note
				note._data.LastEntry = entry;
				note.txtInfo.Text = text;
				return;
			}
			// new notes cascade from the top left
			NoteData data = new NoteData() { LastEntry = entry, Top = 100 + 30 * _open.Count, Left = 100 + 30 * _open.Count };
			SettingsDlg.S.Notes.Add(data);
			Open(data, text);
		}

		/// <summary>
		/// Shows a saved note where it was. It is in SettingsDlg.S.Notes already.
		/// </summary>
		public static void AddNote(NoteData data)
		{
			JournalEntry e	= data.LastEntry;
			string number	= string.IsNullOrEmpty(e.Number) ? "<UNBEKANNT>" : e.Number;
			string text;
			if (string.IsNullOrEmpty(e.Name))
				text = string.Format(Strings.MissedCall, number, e.Time.ToString("M"), e.Time.ToString("t"));
			else
				text = string.Format(Strings.NamedMissedCall, e.Name, e.Time.ToString("M"), e.Time.ToString("t"), number, Environment.NewLine);
			Open(data, text);
		}

		static void Open(NoteData data, string text)
		{
			DialogNote note = new DialogNote(data, text);
			_open[data.LastEntry.Number] = note;
			note.Show();
		}

		public static void RemoveNote(string number)
		{
			DialogNote note;
			if (_open.TryGetValue(number, out note))
			{
				_open.Remove(number);
				note.Close();
			}
			SettingsDlg.S.Notes.RemoveAll(d => d.LastEntry.Number == number);
		}

		/// <summary>
		/// Shows the open notes again, e.g. after the session was unlocked.
		/// </summary>
		public static void Redraw()
		{
			foreach (DialogNote note in _open.Values)
			{
				note.Hide();
				note.Show();
			}
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void Window_LocationChanged(object sender, EventArgs e)
		{
			_data.Top	= Top;
			_data.Left	= Left;
		}

		private void btnCall_Click(object sender, RoutedEventArgs e)
		{
			string number = _data.LastEntry.Number;
			(App.Current as App).MakeCall(number);
			RemoveNote(number);
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			RemoveNote(_data.LastEntry.Number);
		}
	}
}
