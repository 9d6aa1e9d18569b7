/*
 * Drives the tray application's windows from one place. It creates the tray icon, wires events
 * from each view model to handlers here, and opens, activates or closes the login, settings,
 * status, about and terms windows in response. At construction it loads the saved language. It
 * then goes straight to settings or status if a refresh token is stored, and shows login
 * otherwise. The flags isLogged, isSettingsCompleted and isStopping, together with the manager's
 * agentStatus, decide which window comes next and what the tray text says. The public
 * OnStatusChange and OnError read the manager's current status or error, and several handlers loop
 * back through OnStatusChange after changing agentStatus.
 */
using Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using TachoShareAgentManager.ViewModel;
using TachoShareAgentManager.View;
using System.Globalization;
using System.Threading;
using TachoShareLibrary;
using TachoShareLibrary.Repository;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TachoShareAgentManager.Localization;
using System.Diagnostics;
using TachoShareAgentManager.Properties;
using System.Windows.Interop;
using TachoShareAgent.Model;
using NodaTime.Text;

namespace TachoShareAgentManager
{
    
    /**
        Manage interactions between user and windows of application. This also manage windows itselfs. Update view values
        with logical operations performed on {@link ITachoShareManager} and send user's input to {@link ITachoShareManager}
    **/
    public class ViewManager
    {

        /// <summary>
        /// Never shown. Its Dispatcher, belonging to the thread that constructed this manager, is
        /// used to run balloon tips, logout and error dialogs on that thread.
        /// </summary>
        private Window hiddenWindow;
        private IContainer _components;
        /// <summary>
        /// Each Show*View method sets this to reopen itself, so a tray click or the Open menu item
        /// returns to whichever window was shown last.
        /// </summary>
        private Action navigateAction;
        /// <summary>
        /// Set by ExitApp so that a later Stopped status does not run the exit sequence a second
        /// time.
        /// </summary>
        private bool isStopping = false;
        /// <summary>
        /// True after a successful login or when a refresh token is found at startup. It controls
        /// the Logout menu item and whether Idle is promoted to Ready; Logout clears it.
        /// </summary>
        private bool isLogged = false;
        /// <summary>
        /// Reassigned from CheckSettingsSaved at startup, on login and whenever the settings window
        /// is shown. It is set directly to true after the first successful save.
        /// </summary>
        private bool isSettingsCompleted = false;
        private NotifyIcon notifyIcon = null;
        private ITachoShareManager tachoshareManager;
        /// <summary>
        /// Only a default: InitLanguage overwrites it from the stored setting or the thread
        /// culture.
        /// </summary>
        private String currentLanguageCode = LoginViewModel.DEFAULT_LANGUAGE.ItemLanguage.code;
        private IRepositoriesFactory repositoriesFactory = new RepositoriesFactory();
        private AboutView aboutView;
        private AboutViewModel aboutViewModel;
        private TermsView termsView;
        private TermsViewModel termsViewModel;
        private StatusView statusView;
        private StatusViewModel statusViewModel;
        private LoginView loginView;
        private LoginViewModel loginViewModel;
        private SettingsView settingsView;
        private SettingsViewModel settingsViewModel;
        private ILog logger;

        public ViewManager(ITachoShareManager agentManager)
        {
            logger = Common.Logging.LogManager.GetLogger<ViewManager>();
            tachoshareManager = agentManager;
            _components = new System.ComponentModel.Container();
            CreateIcon();
            // Each view model is created once and kept for the manager's lifetime, while windows
            // are recreated around them. Handlers are therefore attached only once, and state such
            // as typed account names survives closing a window.
            loginViewModel = new LoginViewModel(tachoshareManager);
            loginViewModel.NavigationChanged += loginView_Success;
            loginViewModel.LoginFailed += loginView_Fail;
            loginViewModel.HideView += HideViewNavigation;
            loginViewModel.LanguageChanged += ChangeLanguage;

            settingsViewModel = new SettingsViewModel(repositoriesFactory.GetSettingRepository());
            settingsViewModel.NavigationChanged += saveSettingsSuccess;
            settingsViewModel.HideView += HideViewNavigation;
            settingsViewModel.SettingsClose += closeSettingsItem_Click;

            statusViewModel = new StatusViewModel(tachoshareManager);
            statusViewModel.HideView += HideViewNavigation;
            statusViewModel.ShowSettingsView += showSettingsItem_Click;
            statusViewModel.ExitApp += exitItem_Click;
            statusViewModel.Logout += logoutItem_Click;
            statusViewModel.ShowAboutView += showAboutItem_Click;
            statusViewModel.ShowTermsView += showTermsItem_Click;
            statusViewModel.CheckForUpdates += checkUpdatesItem_Click;
            statusViewModel.OpenDownloadFolder += openDownloadFolder_Click;
            statusViewModel.Reset += resetItem_Click;

            aboutViewModel = new AboutViewModel();
            aboutViewModel.HideView += HideViewNavigation;
            aboutViewModel.AboutClose += closeAboutItem_Click;

            termsViewModel = new TermsViewModel();
            termsViewModel.HideView += HideViewNavigation;
            termsViewModel.TermsClose += closeTermsItem_Click;

            // Created before InitLanguage and before any view, because DisplayStatusMessage,
            // OnError and processSettingError all invoke through its Dispatcher.
            hiddenWindow = new Window();
            hiddenWindow.Hide();
            // InitLanguage removes and recreates the tray icon, so the icon built by CreateIcon
            // above is replaced once the culture is set.
            InitLanguage();
            // A stored refresh token counts as a logged-in session, so the login window is
            // skipped.
            if (IsTokenStored())
            {
                RefreshSyncDate();
                // The assignment both records the result in isSettingsCompleted and chooses
                // between the status path and the settings form.
                if (isSettingsCompleted = settingsViewModel.CheckSettingsSaved())
                {
                    DoSettingsCompletedActions();
                }
                else
                {
                    ShowSettingsView();
                }
                isLogged = true;
            }
            else
            {
                ShowLoginView();
            }
            logger.Info("TachoShare started");
        }

        private void CreateIcon()
        {
            // Each call builds a new NotifyIcon owned by _components. Its context menu starts
            // empty and is rebuilt in ContextMenuStrip_Opening. Its Text is read from Strings in
            // the current culture, which is why language changes recreate the icon.
            notifyIcon = new NotifyIcon(_components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = Properties.Resources.AppIcon,
                Text = Strings.tray_icon_status_login,
                Visible = true
            };
            notifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            notifyIcon.DoubleClick += notifyIcon_DoubleClick;
            notifyIcon.MouseClick += notifyIcon_Click;
        }

        private void RemoveIcon()
        {
            try
            {
                if (notifyIcon != null)
                {
                    // Hiding the icon and clearing its image before disposing takes it out of the
                    // tray at once. Any exception is swallowed, so exit and language switching
                    // carry on.
                    notifyIcon.Visible = false;
                    notifyIcon.Icon = null;
                    notifyIcon.Dispose();
                    notifyIcon = null;
                }
            }
            catch 
            { 
            }
        }

        /**
            Get application's icon. Used in windows that conform itsself.
        **/
        public ImageSource AppIcon
        {
            get
            {
                // Every read converts the embedded icon's handle into a new ImageSource, which
                // each window then sets as its own icon.
                return Imaging.CreateBitmapSourceFromHIcon(Properties.Resources.AppIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }

        private void ExitApp()
        {
            // The process ends only when the exit balloon is clicked or closed. Both events remove
            // the tray icon and stop the Windows Forms message loop, so the handlers are attached
            // before the balloon is shown.
            notifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClosed;
            notifyIcon.BalloonTipClosed += NotifyIcon_BalloonTipClosed;
            isStopping = true;

            RevokeRefreshToken();

            DisplayStatusMessage(Strings.tray_notify_icon_exiting_message);

            // Disabling the menu blocks further tray commands while the windows close and the
            // manager terminates.
            notifyIcon.ContextMenuStrip.Enabled = false;
            loginView?.Close();
            settingsView?.Close();
            statusView?.Close();
            aboutView?.Close();
            termsView?.Close();
            tachoshareManager.Terminate();

            logger.Info("Exiting TachoShare");
        }

        private void RevokeRefreshToken()
        {
            // The token is revoked only when the development switch setting exists and its value
            // is not exactly "True". When the setting is missing, nothing is revoked.
            Setting developmentSwitch = repositoriesFactory.GetSettingRepository().GetSetting(SettingsEnum.DEVELOPMENT_SWITCH);
            if (developmentSwitch != null && !developmentSwitch.value.Equals("True")) {
                tachoshareManager.RevokeRefreshToken();
            }
        }

        private void NotifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            RemoveIcon();
            System.Windows.Forms.Application.Exit();
        }

        
         private void DisplayStatusMessage(string text)
        {
            //Use the Dispatcher to correctly place this on the GUI thread
            hiddenWindow.Dispatcher.Invoke(new Action(() =>
            {               
                notifyIcon.BalloonTipText = text;
                // 3000 is the timeout in milliseconds passed to ShowBalloonTip.
                notifyIcon.ShowBalloonTip(3000);
            }));
        }

        /**
            React on error status of {@link ITachoShareManager}.
        **/
        public void OnError()
        {
            // Error values not listed here change nothing. The credentials and settings cases use
            // Invoke, which blocks the caller until the UI thread has run the action at
            // ContextIdle priority, after higher-priority work such as input and rendering.
            switch (tachoshareManager.Error)
            {
                case TachoShareError.None:
                    statusViewModel.ShowError = false;
                    break;
                case TachoShareError.ServerError:
                    statusViewModel.showServerErrorMessage();
                    break;
                case TachoShareError.FolderError:
                    statusViewModel.showFolderErrorMessage();
                    break;
                case TachoShareError.SettingsError:
                    processSettingError();
                    break;
                case TachoShareError.CredentialsError:
                    hiddenWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        // Logout shows the login window first, so the invalid-credentials message
                        // is set on a login view that is already open.
                        Logout();
                        loginViewModel.showInvalidCredentialsError();                      
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                    break;
            }
        }

        private void processSettingError()
        {
            hiddenWindow.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Forms.MessageBox.Show(Strings.status_view_settings_error, "TachoShare");
                Logout();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
       
        /**
            React on status of {@link ITachoShareManager}.
            Update notify icon text and refresh last sync date if applicable
        **/
        public void OnStatusChange()
        {
            switch (tachoshareManager.agentStatus)
            {
                case TachoShareStatus.Idle:
                    // Idle stays Idle only when the user is neither logged in nor has completed
                    // settings. Otherwise it is promoted to Ready and the method recurses once
                    // into the Ready branch, which does not recurse again. For example, after a
                    // login with saved settings, isLogged is true, so Idle becomes Ready and the
                    // tray shows the ready text.
                    if (!isLogged && !isSettingsCompleted) {
                        notifyIcon.Text = Strings.tray_icon_status_login;
                    } else {
                        tachoshareManager.agentStatus = TachoShareStatus.Ready;
                        OnStatusChange();
                    }
                    break;
                case TachoShareStatus.Ready:
                    notifyIcon.Text = Strings.tray_icon_status_ready;
                    statusViewModel.SyncNowTip = Strings.status_view_sync_now_button_tooltip;
                    RefreshSyncDate();
                    break;
                case TachoShareStatus.Running:
                    notifyIcon.Text = Strings.tray_icon_status_running;
                    statusViewModel.SyncNowTip = Strings.status_view_sync_now_button_tooltip_in_progress;
                    break;
                case TachoShareStatus.Stopped:
                    // The first Stopped status runs ExitApp, which sets isStopping, so any later
                    // Stopped is ignored.
                    if (!isStopping)
                    {
                        notifyIcon.Text = Strings.tray_icon_status_stopping;
                        statusViewModel.SyncNowTip = Strings.status_view_sync_now_button_tooltip_disabled;
                        ExitApp();
                    }
                    break;
                default:
                    // Any status not handled above shows "-" in the tray tooltip.
                    notifyIcon.Text = "-";
                    break;
            }
        }

        private void Logout()
        {            
            // Both flags are cleared first so that the Idle status set at the end stays Idle in
            // OnStatusChange and the tray shows the login text. Unlike the RevokeRefreshToken
            // helper, this path revokes the token without checking the development switch.
            isLogged = false;
            isSettingsCompleted = false;
            tachoshareManager.StopSync();
            tachoshareManager.RevokeRefreshToken();
            statusView?.Close();
            ShowLoginView();
            settingsViewModel.ResetLoginSettings();
            tachoshareManager.agentStatus = TachoShareStatus.Idle;
            OnStatusChange();
        }

        private void HideViewNavigation(Object sender, EventArgs args)
        {
            // Dispatches on the sender's exact runtime type, so a subclass of these view models
            // does not match. The settings window is only hidden and its object reused, while the
            // other windows are closed.
            new TypeSwitch()
                .Case((LoginViewModel x) => CloseLoginView())
                .Case((SettingsViewModel x) => HideSettingsView())
                .Case((AboutViewModel x) => CloseAboutView())
                .Case((TermsViewModel x) => CloseTermsView())
                .Case((StatusViewModel x) => CloseStatusView())
                .Switch(sender);
         }

        private void doNavigation(Object sender, EventArgs e)
        {
            // Reopens or activates the window whose Show method ran last.
            navigateAction.Invoke();
        }

        private void SetCulture(String languageCode)
        {
            // The culture is applied to the current thread and as the default for new threads, and
            // Strings.Culture makes resource lookups follow it. An unknown code makes the
            // CultureInfo constructor throw.
            var cultureInfo = new CultureInfo(languageCode);
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            Strings.Culture = cultureInfo;            
        }

        private void InitLanguage()
        {
            String cultureName = Thread.CurrentThread.CurrentCulture.Name;
            Setting setting = repositoriesFactory.GetSettingRepository().GetSetting(SettingsEnum.LANGUAGE_CODE);
            // A stored language setting takes precedence over the thread's culture. For example,
            // with no stored setting and a thread culture named "de-DE", "de-DE" is used.
            if (setting != null)
            {
                currentLanguageCode = setting.value;
            } else 
    	    {
        	    currentLanguageCode = cultureName;
            }
            SetCulture(currentLanguageCode);
            loginViewModel.setLanguage(currentLanguageCode);
            aboutViewModel.Refresh();
            termsViewModel.Refresh();
            settingsViewModel.Refresh();
            // The icon is recreated so its tooltip text is read again in the new culture.
            RemoveIcon();
            CreateIcon();
        }

        private void ChangeLanguage(object sender, EventArgs args)
        {
            // The new code is stored whatever the sender is, but the UI is refreshed only when the
            // change came from exactly LoginViewModel.
            currentLanguageCode = ((OnChangeLanguageEventArgs)args).LanguageCode;
            repositoriesFactory.GetSettingRepository().SetValue(SettingsEnum.LANGUAGE_CODE, currentLanguageCode);
            if (typeof(LoginViewModel) == sender.GetType())
            {
                SetCulture(currentLanguageCode);
                RefreshLoginView();
                aboutViewModel.Refresh();
                termsViewModel.Refresh();
                settingsViewModel.Refresh();
                RemoveIcon();
                CreateIcon();
                // RefreshLoginView replaced the login window, so focus is returned to the language
                // control of the new instance.
                loginView.language.Focus();
            } 
        }

        private void ShowLoginView()
        {
            ISettingRepository settingRepository = repositoriesFactory.GetSettingRepository();
            Setting wfAccountEncrypt = settingRepository.GetEncryptedSetting(SettingsEnum.PERSISTENT_ACCOUNT_NAME);
            Setting wfUserEncrypt = settingRepository.GetEncryptedSetting(SettingsEnum.PERSISTENT_USERNAME);
            // Stored encrypted account and user names replace the view model's values only when
            // they exist; otherwise the current values remain.
            loginViewModel.wfAccount = wfAccountEncrypt != null ? wfAccountEncrypt.value : loginViewModel.wfAccount;
            loginViewModel.wfUser = wfUserEncrypt != null ? wfUserEncrypt.value : loginViewModel.wfUser;

            navigateAction = delegate { this.ShowLoginView(); };
            if (loginView == null)
            {
                // The language is set before the view is created, so the new window is built with
                // the current selection.
                loginViewModel.setLanguage(currentLanguageCode);
                loginView = new LoginView();
                loginView.DataContext = loginViewModel;
                loginView.Icon = AppIcon;                
                // Lets this WPF window receive keyboard input while a Windows Forms message loop
                // is running. Only the login window is registered this way.
                System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(loginView);
                // Clearing the field on Closing makes the next Show build a new window instead of
                // activating a closed one.
                loginView.Closing += (sender, e) => { loginView = null; };
                loginView.Show();
            }
            else
            {
                loginView.Activate();
            }
            // PasswordBox.Password is not a dependency property, so it is copied from the view
            // model by code every time the window is shown or activated.
            loginView.password.Password = loginViewModel.wfPassword;
        }

        private void CloseLoginView()
        {
            loginView?.Close();
        }

        private void loginView_Success(object sender, EventArgs args)
        {
            // The login view is closed last, after the status or settings window has been opened,
            // and its Closing handler then clears loginView.
            loginViewModel.Cursor = System.Windows.Input.Cursors.Wait;
            isLogged = true;
            if (isSettingsCompleted = settingsViewModel.CheckSettingsSaved())
            {
                DoSettingsCompletedActions();                
            }
            else
            {
                ShowSettingsView();
            }
            loginView.Close();
        }

        private void RefreshLoginView()
        {
            // Closing and recreating the window rebuilds its text under the culture that
            // SetCulture has just applied.
            CloseLoginView();
            ShowLoginView();
        }

        private void loginView_Fail(object sender, EventArgs args)
        {
            isLogged = false;
        }

        private void logoutItem_Click(object sender, EventArgs e)
        {
            Logout();
        }

        private void showSettingsItem_Click(Object sender, EventArgs e)
        {
            // The status window is closed only when the status view requested settings.
            // Tray-driven calls leave other windows alone.
            if (sender is StatusViewModel)
            {
                statusView.Close();
            }
            ShowSettingsView();
        }

        private void closeSettingsItem_Click(Object sender, EventArgs e)
        {
            // Closing the settings window fires its Closing handler, which clears settingsView, so
            // the next ShowSettingsView builds a new one and reloads settings.
            settingsView.Close();
            ShowStatusView();
        }

        private void ShowSettingsView()
        {	
            navigateAction = delegate { this.ShowSettingsView(); };
            if (settingsView == null)
            {
                settingsView = new SettingsView();
                settingsView.DataContext = settingsViewModel;
                settingsView.Icon = AppIcon;
                settingsView.Closing += (sender, e) => { settingsView = null; };
                settingsView.Show();

                // Settings are loaded only into a newly created window. Reactivating a hidden one
                // keeps any unsaved edits.
                settingsViewModel.LoadSettings();
            }
            else
            {
                settingsView.Activate();
                // Show is needed as well because HideSettingsView hides the window rather than
                // closing it.
                settingsView.Show();
            }
            // The close button is made visible only once settings have been saved. This also
            // refreshes isSettingsCompleted.
            if (isSettingsCompleted = settingsViewModel.CheckSettingsSaved())
            {
                settingsView.CloseButton.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void HideSettingsView()
        {
            settingsView?.Hide();
        }

        private void saveSettingsSuccess(object sender, EventArgs args)
        {
            // The first successful save closes the form and enters the status path. Later saves
            // keep the form open, reveal its close button and push the Ready status.
            if (!isSettingsCompleted)
            {
                settingsView.Close();
                isSettingsCompleted = true;
                DoSettingsCompletedActions();
            }
            else
            {
                settingsView.CloseButton.Visibility = System.Windows.Visibility.Visible;
                tachoshareManager.agentStatus = TachoShareStatus.Ready;
                OnStatusChange();
            }
        }

        private void ShowStatusView()
        {
            navigateAction = delegate { this.ShowStatusView(); };
            if (statusView == null)
            {
                statusView = new StatusView();
                statusView.DataContext = statusViewModel;
                statusView.Closing += (sender, e) => { statusView = null; };
                statusView.Icon = AppIcon;
                statusView.Show();
            }
            else
            {
                statusView.Activate();
            }
            // The manager is asked to refresh its status every time the status window is shown,
            // including when it is only reactivated.
            tachoshareManager.RefreshStatus();
        }

        public void CloseStatusView()
        {
            statusView?.Close();
        }

        private AboutView buildAboutView()
        {
            return new AboutView();
        }

        private void showAboutItem_Click(Object sender, EventArgs e)
        {
            if (sender is StatusViewModel)
            {
                statusView.Close();
            }
            ShowAboutView();
        }

        private void closeAboutItem_Click(Object sender, EventArgs e)
        {
            CloseAboutView();
            ShowStatusView();
        }

        private void ShowAboutView()
        {
            navigateAction = delegate { this.ShowAboutView(); };
            if (aboutView == null)
            {
                // Returns a plain new AboutView and sets no properties on it.
                aboutView = buildAboutView();
                aboutView.DataContext = aboutViewModel;
                aboutView.Closing += (sender, e) => { aboutView = null; };
                aboutView.Icon = AppIcon;
                aboutView.Show();
            }
            else
            {
                aboutView.Activate();
            }
        }

        public void CloseAboutView()
        {
            aboutView?.Close();
        }

        private void showTermsItem_Click(Object sender, EventArgs e)
        {
            if (sender is StatusViewModel)
            {
                statusView.Close();
            }
    	    ShowTermsView();
        }

        private void closeTermsItem_Click(Object sender, EventArgs e)
        {
            CloseTermsView();
            ShowStatusView();
        }

        private void ShowTermsView()
        {
            navigateAction = delegate { this.ShowTermsView(); };
            if (termsView == null)
            {
                termsView = new TermsView();
                termsView.DataContext = termsViewModel;
                termsView.Closing += (sender, e) => { termsView = null; };
                termsView.Icon = AppIcon;
                termsView.Show();
            }
            else
            {
                termsView.Activate();
            }
        }

        public void CloseTermsView()
        {
            termsView?.Close();
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // A double click reopens the last shown window, like a left click.
            doNavigation(sender, e);
        }

        private void showWebSite_Click(object sender, EventArgs e)
        {
            Process.Start("https://norvovik.com/");
        }

        private void exitItem_Click(object sender, EventArgs e)
        {
            // Exit goes through the Stopped status, so it takes the same path as a Stopped status
            // reported by the manager.
            tachoshareManager.agentStatus = TachoShareStatus.Stopped;
            OnStatusChange();
        }

        private void notifyIcon_Click(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) doNavigation(sender, e);
            else if (e.Button == MouseButtons.Right)
            {
                // Right clicks open the menu by calling NotifyIcon's non-public ShowContextMenu
                // method through reflection.
                var mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                mi.Invoke(notifyIcon, null);
            }
        }

        private void openDownloadFolder_Click(object sender, EventArgs e)
        {            
            Setting setting = repositoriesFactory.GetSettingRepository().GetSetting(SettingsEnum.shared_folder);
            // A missing shared folder setting is treated as a settings error, which shows a
            // message and logs out.
            if (setting == null)
            {
                processSettingError();
                return;
            }

            if (!Directory.Exists(setting.value))
            {
                System.Windows.MessageBox.Show(Strings.about_screen_diagnostics_popup_error, Strings.about_screen_diagnostics_popup_title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var ps = new ProcessStartInfo();
            ps.FileName = @"explorer";
            ps.WindowStyle = ProcessWindowStyle.Normal;
            // Starts Explorer with the folder as its root. The Process object is disposed right
            // after Start, which does not close the Explorer window.
            ps.Arguments = string.Format(@"/root,{0}", setting.value);
            ps.UseShellExecute = true;
            using (var process = new System.Diagnostics.Process() { StartInfo = ps })
            {
                process.Start();
            }
        }

        private void resetItem_Click(object sender, EventArgs e)
        {
            // Button2 (No) is the default button, so pressing Enter does not reset the data.
            if (System.Windows.Forms.MessageBox.Show(Strings.dialog_reset_confirmation, Strings.dialog_reset_confirmation_title,
				 MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
                logger.Info("Reset application data has been requested by user");
                ResetApp();
            }
        }

        private void ResetApp()
        {
            tachoshareManager.StopSync();
            ResetSyncStatus();
            settingsViewModel.ResetUserSettings();           
            // The remembered login fields are cleared before Logout. ShowLoginView inside Logout
            // still replaces them with any stored encrypted names that remain.
            loginViewModel.wfAccount = "";
            loginViewModel.wfUser = "";
            loginViewModel.RememberMe = false;
            Logout();
        }

        private void ResetSyncStatus() {            
            // Sync status is reset by deleting every stored vehicle and driver record.
            repositoriesFactory.GetVehicleRepository().DeleteAll();
            repositoriesFactory.GetDriverRepository().DeleteAll();
        }

        private void RefreshSyncDate()
        {
            Setting lastSyncDate = repositoriesFactory.GetSettingRepository().GetSetting(SettingsEnum.LAST_ATTEMPTED_SYNCHRONIZATION_DATE);
            // When no attempt is recorded, the pending text is shown. Otherwise the stored value
            // is parsed with the extended ISO local date-time pattern and formatted with ToString
            // in the current culture. A value that does not match the pattern makes Value throw.
            statusViewModel.LastSyncDate = lastSyncDate == null ? Strings.status_view_last_sync_pending : LocalDateTimePattern.ExtendedIso.Parse(lastSyncDate.value).Value.ToString();
        }

        private void DoSettingsCompletedActions()
        {
            // Ready is set before OnStatusChange below, so the Ready branch runs whatever the
            // login flags are.
            tachoshareManager.agentStatus = TachoShareStatus.Ready;

            ISettingRepository settingRepository = repositoriesFactory.GetSettingRepository();
            Setting wfAccountEncrypt = settingRepository.GetEncryptedSetting(SettingsEnum.PERSISTENT_ACCOUNT_NAME);
            Setting wfUserEncrypt = settingRepository.GetEncryptedSetting(SettingsEnum.PERSISTENT_USERNAME);

            // Account info comes from the stored encrypted names only when both exist. Otherwise
            // it is built from the login view model's fields.
            if (wfAccountEncrypt != null && wfUserEncrypt != null)
            {
                statusViewModel.AccountInfo = wfAccountEncrypt.value + " - " + wfUserEncrypt.value;
                aboutViewModel.AccountInfo = wfAccountEncrypt.value;
            }
            else {
                statusViewModel.AccountInfo = loginViewModel.wfAccount + " - " + loginViewModel.wfUser;
                aboutViewModel.AccountInfo = loginViewModel.wfAccount;}
            OnStatusChange();
            ShowStatusView();
            // Update checks and sync start only when the manager reports the agent as available.
            // This call passes false to CheckForUpdates, whereas the status view's
            // check-for-updates action passes true.
            if (tachoshareManager.IsAgentAvailable())
            {
                 tachoshareManager.CheckForUpdates(false);
                 tachoshareManager.StartSync();
            }

        }

        private ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, string tooltipText, EventHandler eventHandler)
        {
            var item = new ToolStripMenuItem(displayText);
            // A null handler is allowed and produces an item with no click action.
            if (eventHandler != null) { item.Click += eventHandler; }
            item.ToolTipText = tooltipText;
            return item;
        }

        /**
            Build tray's context menu on click if click event has no cancel set to true.
        **/
        private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Windows Forms cancels opening a ContextMenuStrip that has no items. Cancel is reset
            // here so the menu still opens, since it is cleared and refilled below on every
            // opening.
            e.Cancel = false;
            notifyIcon.ContextMenuStrip.Items.Clear();

            notifyIcon.ContextMenuStrip.Items.Add(ToolStripMenuItemWithHandler(Strings.tray_icon_open, Strings.tray_icon_open_tooltip, doNavigation));
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            // Logout is offered only while isLogged is true. Open and Exit are always present.
            if (isLogged)
            {
                notifyIcon.ContextMenuStrip.Items.Add(ToolStripMenuItemWithHandler(Strings.tray_icon_logout, Strings.tray_icon_logout_tooltip, logoutItem_Click));
            }
            notifyIcon.ContextMenuStrip.Items.Add(ToolStripMenuItemWithHandler(Strings.tray_icon_exit, Strings.tray_icon_exit_tooltip, exitItem_Click));
        }

        private void checkUpdatesItem_Click(object sender, EventArgs e)
        {
            tachoshareManager.CheckForUpdates(true);
        }

        private bool IsTokenStored() {
            Setting token = repositoriesFactory.GetSettingRepository().GetSetting(SettingsEnum.PERSISTENT_REFRESH_TOKEN);
            // A missing setting or a null or empty value both count as no stored token.
            return token != null && !string.IsNullOrEmpty(token.value);
        }

        private class TypeSwitch
        {
            /// <summary>
            /// Maps each exact registered type to an action that casts its argument back to that
            /// type.
            /// </summary>
            readonly Dictionary<System.Type, Action<object>> matches = new Dictionary<System.Type, Action<object>>();

            public TypeSwitch Case<T>(Action<T> action)
            {
                // Dictionary.Add throws if the same type is registered twice in one chain.
                matches.Add(typeof(T), (x) => action((T)x));
                return this;
            }

            /// <summary>
            /// The lookup uses the exact runtime type. A type with no Case throws
            /// KeyNotFoundException, and a null argument throws on GetType.
            /// </summary>
            public void Switch(object x) { matches[x.GetType()](x); }
        }
    }
}
