/*
 * Shows the application's version in an about window, and closes the window whenever it is
 * minimized.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace xCall
{
    public partial class DialogAbout : WindowTemplate
    {
        public DialogAbout()
        {
            InitializeComponent ();
        }

        void Window_Initialized (object sender, EventArgs e)
        {
            // The cast assumes the running application object is an App.
            VersionLabel.Content = ((App)Application.Current).Version;
        }

        protected override void OnMinimize ()
        {
            base.OnMinimize ();
            // Runs after the base minimize, so the dialog closes instead of staying minimized.
            this.Close ();
        }
    }
}
