/*
 * Holds the About screen's texts for binding. Each setter calls OnPropertyChanged with the
 * property's name. The close command only raises AboutClose, and whoever owns the window must
 * close it.
 */
using System;
using System.Windows.Input;
using TachoShareAgentManager.Localization;

namespace TachoShareAgentManager.ViewModel
{
    /// <summary>
    /// About screen: the signed-in account, the version and the copyright text; raises AboutClose
    /// when the close command runs.
    /// </summary>
    public class AboutViewModel : ViewModelBase
    {
        private string accountInfo;
        private string copyrights;

        public ICommand CloseAboutCommand { get; set; }

        public AboutViewModel()
        {
            // The command ignores its parameter. The sender given here is replaced by this inside
            // OnAboutClose anyway.
            CloseAboutCommand = new CommandBase(param => this.OnAboutClose(this, new EventArgs()));
            Refresh();
        }

        public string AccountInfo
        {
            get { return accountInfo; }
            set
            {
                accountInfo = value;
                OnPropertyChanged("AccountInfo");
            }
        }

        /// <summary>
        /// Read fresh on every get. It has no setter and sends no change notice.
        /// </summary>
        public string Version
        {
            get { return System.Windows.Forms.Application.ProductVersion; }
        }

        public string Copyrights
        {
            get { return copyrights; }
            set
            {
                copyrights = value;
                OnPropertyChanged("Copyrights");
            }
        }

        /// <summary>
        /// Reloads the texts after a language change.
        /// </summary>
        public void Refresh()
        {
            Copyrights = Strings.about_screen_copyrights;
        }

        public event EventHandler AboutClose;

        protected virtual void OnAboutClose(object sender, EventArgs args)
        {
            // With no subscriber, the close command does nothing.
            AboutClose?.Invoke(this, args);
        }
    }
}
