/*
 * A countdown prompt: a one-second DispatcherTimer steps a progress bar to 15, and when it gets
 * there, or when Yes is clicked, the window raises OnDoFollow and closes; No closes without
 * raising it. The combo box writes its selected index straight into the shared
 * SettingsDlg.S.CFBehaviour setting.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

namespace xCall
{
    /// <summary>
    /// Interaction logic for DialogTwin.xaml
    /// </summary>
    public partial class DialogTwin : WindowTemplate
    {
        public DialogTwin()
        {
            InitializeComponent();
        }

        public event EventHandler OnDoFollow;

        DispatcherTimer _timer = new DispatcherTimer();

        private void Window_Initialized(object sender, EventArgs e)
        {
            // With one tick per second and a maximum of 15, the follow action fires about 15
            // seconds after the window is initialized unless the user answers first.
            progressBar1.Maximum = 15;
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Start();
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            progressBar1.Value += 1;

            if(progressBar1.Value >= progressBar1.Maximum)
            {
                _timer.Stop();
                // With no handler attached nothing is raised, but the window still closes.
                if (OnDoFollow != null)
                    OnDoFollow(this, new EventArgs());
                Close();
            }
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsDlg.S.CFBehaviour = comboBox1.SelectedIndex;
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            if (OnDoFollow != null)
                OnDoFollow(this, new EventArgs());
            Close();
        }

        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // However the prompt closes (Yes, No, minimise), the timer stops, so no later tick
            // raises the follow event.
            _timer.Stop();
            base.OnClosed(e);
        }

    }
}
