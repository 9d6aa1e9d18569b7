/*
 * Code-behind for the settings window. It opens centered on screen and can be dragged from any
 * element wired to MoveWindow. On mouse-down it releases mouse capture and sends the window a
 * non-client button-down on its caption.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace TachoShareAgentManager.View
{
    /// <summary>
    /// Lógica de interacción para SettingsView.xaml
    /// </summary>
    public partial class SettingsView : Window
    {
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        [DllImport("user32.dll")]
        public static extern int SendMessage(System.IntPtr hWnd,  // handle to destination window  
      int Msg, // message  
      int wParam, // first message parameter  
      int LPAR // second message parameter  
      );
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        public void MoveWindow(object sender, MouseButtonEventArgs e)
        {
            // Capture is released first so that the mouse is not held by the WPF element that got
            // the press. Then Windows can start moving the window.
            ReleaseCapture();
            SendMessage(new WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);

        }
        /// <summary>
        /// Nothing else is set here. The settings and their commands reach the window through a
        /// DataContext assigned elsewhere.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
