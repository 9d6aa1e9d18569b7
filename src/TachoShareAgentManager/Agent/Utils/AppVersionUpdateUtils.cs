/*
 * Drives the update dialogs: it shows the modal prompt for a newer version, saves the installer to
 * a folder the user picks and launches it, and records the settings that postpone or skip an
 * update. Leaving the application is signalled by throwing CloseTachoshareException, which happens
 * after launching an installer, after cancelling a mandatory update, and after any unexpected
 * failure while storing. Settings are read and written through a repository built in the
 * constructor.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Common.Logging;
using NodaTime;
using NodaTime.Text;
using TachoShareAgent.Model;
using TachoShareAgent.Utils;
using TachoShareAgentManager.AppForms;
using TachoShareAgentManager.Localization;
using TachoShareLibrary;
using TachoShareLibrary.Model;
using TachoShareLibrary.Repository;
using Strings = TachoShareAgentManager.Localization.Strings;


namespace TachoShareAgentManager.Agent.Utils
{
    public class AppVersionUpdateUtils
    {
        private readonly ILog logger;
        private readonly DateUtils dateUtils;
        /// <summary>
        /// Number of days SetIgnoreUpdateUntilDateSetting adds to the current local time.
        /// </summary>
        private const int DAYS_UPDATE_DELAYED = 7;
        private RepositoriesFactory repositoriesFactory;
        private ISettingRepository settingRepository;

        /// <summary>
        /// Holds the last prompt form; it is replaced on each ShowAppUpdateDialog call and stays
        /// reachable after the dialog closes.
        /// </summary>
        public UpdateForm updateForm;
        


        public AppVersionUpdateUtils(ILog logger, IClock clock)
        {
            this.logger = logger;
            dateUtils = new DateUtils(clock);
            repositoriesFactory = new RepositoriesFactory();
            settingRepository = repositoriesFactory.GetSettingRepository();
        }

        /// <summary>
        /// The message joins the formatted version text with the mandatory or optional note, and
        /// the modal result is stored on the form as well as returned.
        /// </summary>
        public DialogResult ShowAppUpdateDialog(AppVersion nextAppVersion, string currentVersion)
        {
            string warningMessage = string.Format(Strings.autoupdate_popup_message, currentVersion, nextAppVersion.VersionNumberToString()) +  " "+                                    
                                    (nextAppVersion.updateMandatory ? Strings.autoupdate_popup_mandatory_text : Strings.autoupdate_popup_optional_text);
           

            updateForm = new UpdateForm(DistanceHeaderFromTheIcon(Strings.autoupdate_popup_header), warningMessage, nextAppVersion.updateMandatory, nextAppVersion.VersionNumberToString()) { StartPosition = FormStartPosition.CenterParent };
            updateForm.DialogResult = updateForm.ShowDialog();

            return updateForm.DialogResult;
        }

        /// <summary>
        /// OK writes the installer as TachoShare_&lt;version&gt;.exe in the chosen folder, shows a
        /// success dialog, starts it and then always throws CloseTachoshareException; Cancel throws
        /// only for mandatory updates, so an optional update simply returns.
        /// </summary>
        public void StoreTheInstaller(AppVersion nextAppVersion, byte[] nextAppVersionInstaller)
        {
            string nextAppVersionNumber = nextAppVersion.VersionNumberToString();

            try
            {
                using (FolderBrowserDialog folderBrowserDlg = new FolderBrowserDialog { Description = Strings.settings_browser_folder_popup_message, ShowNewFolderButton = true })
                {
                    var result = folderBrowserDlg.ShowDialog();

                    switch (result)
                    {
                        case DialogResult.OK:
                            string storePathExeName = folderBrowserDlg.SelectedPath + "\\TachoShare_" + nextAppVersionNumber + ".exe";
                            logger.Info("Destination path selected: " + storePathExeName);

                            StoreTachoShareInstallerInPath(storePathExeName, nextAppVersionInstaller);
                            ShowUpdateResultDialog(Strings.autoupdate_result_ok_header, string.Format(Strings.autoupdate_result_ok_message, nextAppVersionNumber));
                            logger.Info("Opening the installer of the new version");
                            Process.Start(storePathExeName);

                            //If TachoShare keeps open when a new version is downloaded, its file could be replaced causing conflicts
                            logger.Info("Closing application");
                            throw new CloseTachoshareException("Avoid conflicts when installing the new version");

                        case DialogResult.Cancel:
                            logger.Warn("Destination folder not selected and process aborted");
                            ShowUpdateResultDialog(Strings.autoupdate_result_cancel_header, Strings.autoupdate_result_cancel_message + " " + ((nextAppVersion.updateMandatory) ? Strings.autoupdate_result_cancel_message_mandatory : Strings.autoupdate_popup_optional_text));

                            if (nextAppVersion.updateMandatory)
                                throw new CloseTachoshareException("Process aborted by the user or due to an error");

                            break;
                    }
                }

            }
            catch(CloseTachoshareException e)
            {
                throw e;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                logger.Warn("User did not allow the app to make changes in the device. Windows UAC blocked the installation of TachoShare " + nextAppVersionNumber);
                ShowUpdateResultDialog(Strings.autoupdate_result_cancel_header, Strings.autoupdate_result_cancel_message + " " + ((nextAppVersion.updateMandatory) ? Strings.autoupdate_result_cancel_message_mandatory : Strings.autoupdate_popup_optional_text));

                if (nextAppVersion.updateMandatory)
                    throw new CloseTachoshareException("Process aborted by the user or due to an error");
            }
            catch (Exception e)
            {
                logger.Error("Following unexpected Exception was caught: " + e);
                ShowUpdateResultDialog(Strings.autoupdate_result_error_header, Strings.autoupdate_result_error_message);
                throw new CloseTachoshareException("TachoShare will now be closed to prevent the use of a deprecated version");
            }
        }

        /// <summary>
        /// Deleting only when the setting exists makes repeat calls a no-op.
        /// </summary>
        public void ClearLastUpdateVersionIgnored()
        {
            Setting dbSetting = settingRepository.GetSetting(SettingsEnum.autoupdateLastVersionIgnored);
            if (dbSetting != null)
            {
                settingRepository.Delete(dbSetting);
            }
        }

        public void SetIgnoreUpdateUntilDateSetting()
        {
            // Stored as GeneralIso text with seconds precision, seven days after the current local
            // time taken from the injected clock.
            var newValue = NodaTime.Text.LocalDateTimePattern.GeneralIso.Format(dateUtils.GetCurrentLocalTime().PlusDays(DAYS_UPDATE_DELAYED));
            settingRepository.SetValue(SettingsEnum.autoupdateIgnoreUpdateUntilDate, newValue);
        }

        public void ShowUpdateResultDialog(string header, string text)
        {
            // The form is disposed as soon as the modal dialog returns, and its result is not
            // passed back to the caller.
            using (var resultForm = new UpdateAnswerForm(DistanceHeaderFromTheIcon(header), text) { StartPosition = FormStartPosition.CenterScreen })
            {
                resultForm.DialogResult = resultForm.ShowDialog();
            }
        }


        public void SetLastUpdateVersionIgnoredSetting(string ignoredVersion)
        {
            settingRepository.SetValue(SettingsEnum.autoupdateLastVersionIgnored, ignoredVersion);
        }

        public void ClearIgnoreUpdateUntilDateSetting()
        {
            Setting dbSetting = settingRepository.GetSetting(SettingsEnum.autoupdateIgnoreUpdateUntilDate);
            if (dbSetting != null)
            {
                settingRepository.Delete(dbSetting);
            }
        }


        private void StoreTachoShareInstallerInPath(string path, byte[] installer)
        {
            System.IO.File.WriteAllBytes(path, installer);
            logger.Info("New installer successfully generated in " + path);
        }


        /// <summary>
        /// Two leading spaces push the header text clear of the form's icon.
        /// </summary>
        private string DistanceHeaderFromTheIcon(string header)
        {
            return "  " + header;
        }

    }
}
