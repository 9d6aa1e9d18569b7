/*
 * Holds the status screen for binding. Every setter calls OnPropertyChanged with its property's
 * name. SyncNowCommand calls straight into the ITachoShareManager given to the constructor. Every
 * other command only raises its matching event with this view model as sender, and any subscriber
 * does the work. The two show-error methods put a localized text into ErrorMessage before they set
 * ShowError, and this class never sets ShowError back to false.
 */
using System;
using System.Windows.Input;
using TachoShareAgentManager.Localization;

namespace TachoShareAgentManager.ViewModel
{
    /// <summary>
    /// Status screen: account, last sync date, error message, sync now, and the menu commands,
    /// each raising its event with this view model as sender.
    /// </summary>
    public class StatusViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only by SyncNowCommand.
        /// </summary>
        private readonly ITachoShareManager tachoshareManager;
        private string accountInfo;
        private string lastSyncDate;
        private string syncNowTip;
        /// <summary>
        /// Decides whether the error area shows. The show-error methods set it to true.
        /// </summary>
        private bool showError;
        private string errorMessage;

        public ICommand SyncNowCommand { get; set; }
        public ICommand ShowSettingsCommand { get; set; }
        public ICommand ShowAboutCommand { get; set; }
        public ICommand ShowTermsCommand { get; set; }
        public ICommand LogoutCommand { get; set; }
        public ICommand ResetCommand { get; set; }
        public ICommand CheckForUpdatesCommand { get; set; }
        public ICommand OpenDownloadFolderCommand { get; set; }
        public ICommand ExitCommand { get; set; }

        public event EventHandler ShowSettingsView;
        public event EventHandler ShowAboutView;
        public event EventHandler ShowTermsView;
        public event EventHandler Logout;
        public event EventHandler Reset;
        public event EventHandler CheckForUpdates;
        public event EventHandler OpenDownloadFolder;
        public event EventHandler ExitApp;

        /// <summary>
        /// All commands are built once here. A command whose event has no subscriber does nothing
        /// when it runs.
        /// </summary>
        public StatusViewModel(ITachoShareManager agentManager)
        {
            tachoshareManager = agentManager;
            // The command parameter is ignored. Each run asks the manager to start a sync, with no
            // check of what sync state it is in.
            SyncNowCommand = new CommandBase(param => tachoshareManager.StartSync());
            ShowSettingsCommand = new CommandBase(param => ShowSettingsView?.Invoke(this, EventArgs.Empty));
            ShowAboutCommand = new CommandBase(param => ShowAboutView?.Invoke(this, EventArgs.Empty));
            ShowTermsCommand = new CommandBase(param => ShowTermsView?.Invoke(this, EventArgs.Empty));
            LogoutCommand = new CommandBase(param => Logout?.Invoke(this, EventArgs.Empty));
            ResetCommand = new CommandBase(param => Reset?.Invoke(this, EventArgs.Empty));
            CheckForUpdatesCommand = new CommandBase(param => CheckForUpdates?.Invoke(this, EventArgs.Empty));
            OpenDownloadFolderCommand = new CommandBase(param => OpenDownloadFolder?.Invoke(this, EventArgs.Empty));
            ExitCommand = new CommandBase(param => ExitApp?.Invoke(this, EventArgs.Empty));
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

        public string LastSyncDate
        {
            get { return lastSyncDate; }
            set
            {
                lastSyncDate = value;
                OnPropertyChanged("LastSyncDate");
            }
        }

        public string SyncNowTip
        {
            get { return syncNowTip; }
            set
            {
                syncNowTip = value;
                OnPropertyChanged("SyncNowTip");
            }
        }

        public bool ShowError
        {
            get { return showError; }
            set
            {
                showError = value;
                OnPropertyChanged("ShowError");
            }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                errorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        /// The message is set first, so by the time ShowError turns true the bound text is already
        /// the new one.
        /// </summary>
        public void showServerErrorMessage()
        {
            ErrorMessage = Strings.status_view_internal_server_error;
            ShowError = true;
        }

        /// <summary>
        /// Same order as the server error, with the folder text.
        /// </summary>
        public void showFolderErrorMessage()
        {
            ErrorMessage = Strings.status_view_folder_error;
            ShowError = true;
        }
    }
}
