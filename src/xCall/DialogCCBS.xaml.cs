using System;
using System.Windows;

namespace xCall
{
	/// <summary>
	/// Asks whether to request a callback when the busy party is free.
	/// </summary>
	public partial class DialogCCBS : WindowTemplate
	{
		public DialogCCBS()
		{
			InitializeComponent();
		}

		public event EventHandler OnCCBS;

		private void btnYes_Click(object sender, RoutedEventArgs e)
		{
			if (OnCCBS != null)
				OnCCBS(this, new EventArgs());
			Close();
		}

		private void btnNo_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
