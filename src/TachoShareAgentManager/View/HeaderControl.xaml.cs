/*
 * User control for the header. Its menu button starts hidden, a host window may make it visible,
 * and a click opens the button's context menu.
 */
using System.Windows;
using System.Windows.Controls;
using TachoShareAgentManager.Localization;

namespace TachoShareAgentManager.View
{
    /// <summary>
    /// Lógica de interacción para HeaderControl.xaml
    /// </summary>
    public partial class HeaderControl : UserControl
    {
        public HeaderControl()
        {
            InitializeComponent();
            MenuButton.Visibility = Visibility.Hidden;
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // PlacementTarget is set before IsOpen, so the menu is placed relative to the whole
            // header.
            buttonContextMenu.PlacementTarget = this;
            buttonContextMenu.IsOpen = true;
        }
    }
}
