using System.Windows;

namespace xCall
{
	/// <summary>
	/// Logs the agent of a line in or out, or pauses it.
	/// </summary>
	public partial class DialogAgent : WindowTemplate
	{
		Line _line;

		public DialogAgent(Line line)
		{
			InitializeComponent();
			_line				= line;
			Title				= "Agent: " + line.DisplayName;
			txtAgentID.Text		= SettingsDlg.S.LastAgentID;
		}

		void SetState(Line.AgentStateEnum state)
		{
			SettingsDlg.S.LastAgentID = txtAgentID.Text;
			_line.SetAgentState(state, txtAgentID.Text);
			Close();
		}

		private void btnLogin_Click(object sender, RoutedEventArgs e)
		{
			SetState(Line.AgentStateEnum.LoggedIn);
		}

		private void btnPause_Click(object sender, RoutedEventArgs e)
		{
			SetState(Line.AgentStateEnum.Pause);
		}

		private void btnLogout_Click(object sender, RoutedEventArgs e)
		{
			SetState(Line.AgentStateEnum.LoggedOut);
		}
	}
}
