/*
 * A terms window that the user can drag: MoveWindow releases mouse capture, then sends the native
 * window a left-button-down-on-caption message, so the system runs its usual window move.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace TachoShareAgentManager.View
{
    public partial class TermsView : Window
    {
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int LPAR);
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        public void MoveWindow(object sender, MouseButtonEventArgs e)
        {
            // Capture is released first so the window manager can take over the mouse for the
            // move.
            ReleaseCapture();
            SendMessage(new WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
        }

        /**
            The TermsView Constructor.
        */
        public TermsView()
        {
            this.InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
