/*
 * A base window for skinned dialogs: when initialized it reads the classic-skin setting to choose
 * between a tool window and a borderless transparent window, and when its template is applied it
 * wires named template images to window behaviour. The top image drags the window, edge and corner
 * images start a system resize through WM_SYSCOMMAND, and a pair of minimise images swap
 * visibility on hover and call OnMinimize on click. OnMinimize and OnMaximize close the window
 * unless a subclass overrides them, and ForceClose raises _forceClose before closing so a Closing
 * override can tell the two apart.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Resources;
using System.Runtime.InteropServices;

namespace xCall
{
    /// <summary>
    /// This is the base class for the skinned xCall windows
    /// </summary>
    public class WindowTemplate : Window
    {
        #region Win32 declarations
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(
             IntPtr hWnd,
             UInt32 Msg,
             IntPtr wParam,
             IntPtr lParam);

        #endregion

        Image btnMinimizeOn;
        Image btnMinimizeOff;

        protected bool _forceClose = false;

        UInt32 WM_SYSCOMMAND = 0x0112;

        /// <summary>
        /// Closes a window that can not be closed by the user
        /// </summary>
        public void ForceClose()
        {
            // The flag has to be set before Close, because Close raises Closing synchronously and
            // handlers read the flag there.
            _forceClose = true;
            Close();
        }

        /// <summary>
        /// Binds the event handlers
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each part is optional: when a skin's template lacks a named element, that behaviour
            // is simply left unwired.
            DependencyObject o = this.GetTemplateChild("ImgTop");
            if (o != null)
            {
                Image img = o as Image;
                img.MouseLeftButtonDown += new MouseButtonEventHandler(Move);
            }

            o = this.GetTemplateChild("btnMinimize");
            if (o != null)
            {
                Image img = o as Image;
                img.MouseEnter += new MouseEventHandler(btnMinimize_MouseEnter);
                // btnMinimize is the idle image and btnMinimizeOff the hover image: entering the
                // first shows the second, and leaving or clicking the second acts on it.
                BtnMinOn = img;
            }

            o = this.GetTemplateChild("btnMinimizeOff");
            if (o != null)
            {
                Image img = o as Image;
                img.MouseLeave += new MouseEventHandler(btnMinimize_MouseLeave);
                img.MouseDown += new MouseButtonEventHandler(btnMinimizeOff_MouseDown);
                BtnMinOff = img;
            }

            o = this.GetTemplateChild("CornerSE");
            if (o != null)
            {
                Image img = o as Image;
                img.MouseLeftButtonDown += new MouseButtonEventHandler(Resize);
            }

            o = this.GetTemplateChild("CornerS");
            if (o != null)
            {
                Image img = o as Image;
                img.MouseLeftButtonDown += new MouseButtonEventHandler(Resize);
            }

            o = this.GetTemplateChild("CornerSW");
            if (o != null)
            {
                Image img = o as Image;
                img.MouseLeftButtonDown += new MouseButtonEventHandler(Resize);
            }

            o = this.GetTemplateChild("CornerE");
            if (o != null)
            {
                Image img = o as Image;
                img.MouseLeftButtonDown += new MouseButtonEventHandler(Resize);
            }

            o = this.GetTemplateChild("CornerW");
            if (o != null)
            {
                Image img = o as Image;
                img.MouseLeftButtonDown += new MouseButtonEventHandler(Resize);
            }

            this.Closing += new System.ComponentModel.CancelEventHandler(WindowTemplate_Closing);
        }

        /// <summary>
        /// Virtual hook for subclasses; the base version never sets e.Cancel, so a close always
        /// goes ahead unless an override cancels it.
        /// </summary>
        protected virtual void WindowTemplate_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_forceClose)
            {
                //do nothing
            }
        }

        Image BtnMinOn
        {
            get { return btnMinimizeOn; }
            set { btnMinimizeOn = value; }
        }

        Image BtnMinOff
        {
            get { return btnMinimizeOff; }
            set { btnMinimizeOff = value; }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // The classic skin keeps a system frame as a tool window; the other skins draw their
            // own frame, and WPF accepts AllowsTransparency only with WindowStyle.None and only
            // before the window is shown, which OnInitialized satisfies.
            if (SettingsDlg.S.UsesClassicSkin())
            {
                // non TopWindows behave much better in IE if there is no -transparency
                AllowsTransparency = false;

                WindowStyle = System.Windows.WindowStyle.ToolWindow;
            }
            else
            {
                AllowsTransparency = true;
                WindowStyle = System.Windows.WindowStyle.None;
				Background = System.Windows.Media.Brushes.Transparent;
				BorderBrush = System.Windows.Media.Brushes.Transparent;
            }
            ShowInTaskbar = false;
            
            // Only non-classic skins are set to NoResize; classic windows keep the default resize
            // mode of their frame.
            if(!SettingsDlg.S.UsesClassicSkin())
            {
                ResizeMode = ResizeMode.NoResize;
        }
            SnapsToDevicePixels=true;
        }

        

        protected virtual void OnMinimize()
        {
             Close();
        }

        protected virtual void OnMaximize()
        {
             Close();
        }

        void Move(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        void ResizeWindow(UInt32 direction)
        {
            var wih = new System.Windows.Interop.WindowInteropHelper(this);
            // SC_SIZE plus a direction code asks Windows to start an interactive resize from that
            // edge as if its border were dragged; e.g. CornerSE gives 0xF000 + 8 = 0xF008, the
            // bottom-right corner.
            SendMessage(wih.Handle, WM_SYSCOMMAND, (IntPtr)(SC_SIZE+direction), IntPtr.Zero);
        }

        const UInt32 SC_SIZE = 0xF000;

        void Resize(object sender, MouseButtonEventArgs e)
        {
            var img = sender as Image;
            if (img != null)
            {
                // Codes follow the Win32 sizing edges: 1 left, 2 right, 3 top, 4 top-left, 5
                // top-right, 6 bottom, 7 bottom-left, 8 bottom-right. OnApplyTemplate attaches
                // this handler only to CornerSE, CornerS, CornerSW, CornerE and CornerW.
                switch (img.Name)
                {
                    case "CornerNW":
                        ResizeWindow(4);
                        break;

                    case "CornerN":
                        ResizeWindow(3);
                        break;

                    case "CornerNE":
                        ResizeWindow(5);
                        break;

                    case "CornerW":
                        ResizeWindow(1);
                        break;

                    case "CornerE":
                        ResizeWindow(2);
                        break;

                    case "CornerSW":
                        ResizeWindow(7);
                        break;

                    case "CornerS":
                        ResizeWindow(6);
                        break;

                    case "CornerSE":
                        ResizeWindow(8);
                        break;
                }
            }
        }
        void btnMinimize_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A skin without the hover image keeps the idle image shown.
            if (BtnMinOff == null) return;
            BtnMinOn.Visibility = Visibility.Hidden;
            BtnMinOff.Visibility = Visibility.Visible;
        }

        void btnMinimize_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            BtnMinOn.Visibility = Visibility.Visible;
            BtnMinOff.Visibility = Visibility.Hidden;
        }

        void btnMinimizeOff_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // In the base class this closes the window, since OnMinimize calls Close unless a
            // subclass overrides it.
            OnMinimize();
        }
    }

}
