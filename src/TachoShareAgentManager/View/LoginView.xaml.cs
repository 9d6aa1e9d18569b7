/*
 * Code-behind for the login window. It opens centered on screen, can be dragged by handing
 * mouse-downs to Windows as caption clicks, and copies each password edit into the view model.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using TachoShareLibrary;

namespace TachoShareAgentManager.View
{
    /// <summary>
    /// Lógica de interacción para LoginView.xaml
    /// </summary>
    public partial class LoginView : Window
    {
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        /// <summary>
        /// These are Win32 imports used by MoveWindow: first ReleaseCapture frees the mouse, then
        /// SendMessage posts the caption click that starts the system move.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SendMessage(System.IntPtr hWnd,  // handle to destination window  
      int Msg, // message  
      int wParam, // first message parameter  
      int LPAR // second message parameter  
      );
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        public LoginView()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        public void MoveWindow(object sender, MouseButtonEventArgs e)
        {
            ReleaseCapture();
            SendMessage(new WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);

        }
        /// <summary>
        /// PasswordBox.Password is not a dependency property, so it cannot be bound in XAML. This
        /// handler pushes every change to the view model instead. With no DataContext, the edit is
        /// dropped.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
            {
                // With dynamic, the wfPassword member is resolved at run time. A DataContext
                // without a writable member of that name throws RuntimeBinderException on each
                // keystroke.
                dynamic viewModel = DataContext;
                viewModel.wfPassword = ((PasswordBox)sender).Password;
            }
        }
    }
}
