/*
 * View model for the settings window. LoadSettings reads the download folder, file format and
 * unzip flag from the setting repository into bindable properties. BrowseFolder lets the user
 * change the folder. SaveSettings checks that the folder is writable, creates its subfolders,
 * writes the values back and raises the navigation event. The folder dialog holds shared state:
 * its SelectedPath is both the starting folder for browsing and the base of the default download
 * folder. RunAtStartup uses the current user's Run registry key directly instead of the
 * repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Windows.Input;
using Microsoft.Win32;
using TachoShareAgent.Model;
using TachoShareAgentManager.Localization;
using TachoShareLibrary;
using TachoShareLibrary.Repository;
using Application = System.Windows.Forms.Application;

namespace TachoShareAgentManager.ViewModel
{
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// This relative subpath is combined with the dialog's SelectedPath when no shared_folder
        /// setting is stored. It ends in a separator, so the result is a folder path.
        /// </summary>
        const String DEFAULT_FILES_FOLDER = "Norvovik\\TachoShare\\";
        /// <summary>
        /// ResetUserSettings restores FileType to this value. LoadSettings does not use it as a
        /// fallback.
        /// </summary>
        const TachoShareAgent.Model.FileFormat DEFAULT_FILE_TYPE = TachoShareAgent.Model.FileFormat.DDD;
        /// <summary>
        /// When the unzip setting is absent, LoadSettings parses this value's string form, "False".
        /// </summary>
        const Boolean DEFAULT_UNZIP_DRIVER_FILES = false;

        #region Variables

        /// <summary>
        /// One dialog instance lives as long as the view model, so its SelectedPath carries over
        /// between browses and resets.
        /// </summary>
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;

        private ISettingRepository settingRepository;

        private Boolean settingsSaved;
        private String downloadFolder;
        private TachoShareAgent.Model.FileFormat fileType;
        private Boolean unzipDriverFiles;
        #endregion

        #region Commands
        public ICommand BrowseFolderCommand { get; set; }

        public ICommand SaveSettingsCommand { get; set; }

        public ICommand CloseSettingsCommand { get; set; }

        #endregion

        /// <summary>
        /// The key is opened writable once, at construction. If it does not exist, OpenSubKey
        /// returns null: the ?. calls in RunAtStartup then read false and make writes do nothing.
        /// </summary>
        private RegistryKey startUpRegistryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);

        public SettingsViewModel(ISettingRepository settingRepository)
        {
            #region Constructores
            // None of these commands gets a can-execute function, so each is always enabled, and
            // each ignores its parameter.
            this.BrowseFolderCommand = new CommandBase(param => this.BrowseFolder());
            this.SaveSettingsCommand = new CommandBase(param => this.SaveSettings());
            // The close command only raises SettingsClose, and a subscriber decides what closing
            // means.
            this.CloseSettingsCommand = new CommandBase(param => this.OnSettingsClose(this, new EventArgs()));

            folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();

            #endregion

            this.settingRepository = settingRepository;

            this.folderBrowserDialog.Description = Strings.settings_browser_folder_popup_message;
            this.folderBrowserDialog.ShowNewFolderButton = true;
            // The Personal folder here is the base for the default download folder in
            // LoadSettings. A reset puts the dialog back to it.
            this.folderBrowserDialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }
        /// <summary>
        /// Deletes up to four stored login entries. Each lookup may return null for a missing
        /// entry, and that entry is skipped, so repeated calls are harmless.
        /// </summary>
        public void ResetLoginSettings()
        {
            // User settings
            Setting settingUrl = this.settingRepository.GetSetting(SettingsEnum.url);
            Setting settingAccount = this.settingRepository.GetSetting(SettingsEnum.PERSISTENT_ACCOUNT_NAME);
            Setting settingUser = this.settingRepository.GetSetting(SettingsEnum.PERSISTENT_USERNAME);
            Setting settingUserPassword = this.settingRepository.GetSetting(SettingsEnum.password);

            if (settingUrl != null)
            {
                settingRepository.Delete(settingUrl);
            }

            if (settingAccount != null)
            {
                settingRepository.Delete(settingAccount);
            }

            if (settingUser != null)
            {
                settingRepository.Delete(settingUser);
            }

            if (settingUserPassword != null)
            {
                settingRepository.Delete(settingUserPassword);
            }
        }
        /// <summary>
        /// Deletes nine stored user entries, removes the startup registry value and restores the
        /// dialog path and FileType. DownloadFolder and UnzipDriverFiles keep their in-memory
        /// values until LoadSettings runs again.
        /// </summary>
        public void ResetUserSettings()
        {
            Setting settingBrowserVersionValue = this.settingRepository.GetSetting(SettingsEnum.browser_version);
            Setting settingVolumeValue = this.settingRepository.GetSetting(SettingsEnum.volume);
            Setting settingFileTypeValue = this.settingRepository.GetSetting(SettingsEnum.file_type);
            Setting settingFolderBrowserDialogValue = this.settingRepository.GetSetting(SettingsEnum.shared_folder);
            Setting settingUnzipDriverFiles = this.settingRepository.GetSetting(SettingsEnum.unzip_driver_files);
            Setting settingUserValue = this.settingRepository.GetSetting(SettingsEnum.PERSISTENT_USERNAME);
            Setting settingVehiclesAndDriversInSameFolder = this.settingRepository.GetSetting(SettingsEnum.vehicles_and_drivers_in_the_same_folder);
            Setting settingTachoSharePassword = this.settingRepository.GetSetting(SettingsEnum.tachoshare_password);
            Setting settingFirstTimeAccess = this.settingRepository.GetSetting(SettingsEnum.first_access);
            if (settingBrowserVersionValue != null)
            {
                settingRepository.Delete(settingBrowserVersionValue);
            }

            if (settingVolumeValue != null)
            {
                this.settingRepository.Delete(settingVolumeValue);
            }

            if (settingFileTypeValue != null)
            {
                settingRepository.Delete(settingFileTypeValue);
            }

            if (settingFolderBrowserDialogValue != null)
            {
                settingRepository.Delete(settingFolderBrowserDialogValue);
            }

            if (settingUnzipDriverFiles != null)
            {
                this.settingRepository.Delete(settingUnzipDriverFiles);
            }

            if (settingUserValue != null)
            {
                this.settingRepository.Delete(settingUserValue);
            }

            if (settingVehiclesAndDriversInSameFolder != null)
            {
                this.settingRepository.Delete(settingVehiclesAndDriversInSameFolder);
            }

            if (settingTachoSharePassword != null)
            {
                this.settingRepository.Delete(settingTachoSharePassword);
            }

            if (settingFirstTimeAccess != null)
            {
                this.settingRepository.Delete(settingFirstTimeAccess);
            }

            // The registry value is deleted only when it points at this executable, since the
            // getter reads false otherwise. A Run entry under the product name with a different
            // path is left in place.
            if (this.RunAtStartup)
            {
                this.RunAtStartup = false;
            }

            // The dialog path is reset because LoadSettings builds the default download folder
            // from it.
            folderBrowserDialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            this.FileType = DEFAULT_FILE_TYPE;
        }
        /// <summary>
        /// Fills the bindable properties from the repository and clears SettingsSaved. Defaults
        /// used for missing entries are not written back; only SaveSettings persists them.
        /// </summary>
        public void LoadSettings()
        {
            this.SettingsSaved = false;

            Setting settingFolderBrowserDialogValue = this.settingRepository.GetSetting(SettingsEnum.shared_folder);
            if (settingFolderBrowserDialogValue == null)
            {
                // The fallback is Documents joined with the default subpath, such as Documents
                // plus the relative path, ending in a separator.
                settingFolderBrowserDialogValue = new Setting()
                {
                    name = SettingsEnum.shared_folder.ToString(),
                    value = Path.Combine(this.folderBrowserDialog.SelectedPath, DEFAULT_FILES_FOLDER)
                };
            }
            this.DownloadFolder = settingFolderBrowserDialogValue.value;

            Setting settingFileTypeValue = this.settingRepository.GetSetting(SettingsEnum.file_type);
            // The name is checked before Enum.Parse, so a missing or unknown value cannot throw.
            // In that case FileType keeps its current value.
            if (settingFileTypeValue != null && Enum.GetNames(typeof(FileFormat)).Contains(settingFileTypeValue.value))
            {
                this.FileType = (FileFormat)Enum.Parse(typeof(FileFormat), settingFileTypeValue.value);
            }

            Setting settingUnzipDriverFilesValue = this.settingRepository.GetSetting(SettingsEnum.unzip_driver_files);
            if (settingUnzipDriverFilesValue == null)
            {
                settingUnzipDriverFilesValue = new Setting()
                {
                    name = SettingsEnum.unzip_driver_files.ToString(),
                    value = DEFAULT_UNZIP_DRIVER_FILES.ToString()
                };
            }
            // Boolean.Parse accepts "True" or "False" in any case. Any other stored text throws
            // FormatException here.
            this.UnzipDriverFiles = Boolean.Parse(settingUnzipDriverFilesValue.value);
        }

        /// <summary>
        /// Returns true only when all four keys exist. The vehicles-and-drivers key is not written
        /// by SaveSettings; reading or setting VehiclesAndDriversInSameFolder creates it.
        /// </summary>
        public Boolean CheckSettingsSaved()
        {
            return this.settingRepository.ExistSetting(SettingsEnum.file_type) &&
                    this.settingRepository.ExistSetting(SettingsEnum.shared_folder) &&
                    this.settingRepository.ExistSetting(SettingsEnum.unzip_driver_files) &&
                    this.settingRepository.ExistSetting(SettingsEnum.vehicles_and_drivers_in_the_same_folder);
        }
        /// <summary>
        /// Unlike FileType and UnzipDriverFiles, this setter raises a change notice on every
        /// assignment, even when the value is the same.
        /// </summary>
        public Boolean SettingsSaved
        {
            get
            {
                return this.settingsSaved;
            }
            set
            {
                this.settingsSaved = value;
                OnPropertyChanged("SettingsSaved");
            }
        }
        /// <summary>
        /// Setting this raises a change notice every time. The value is persisted only by
        /// SaveSettings.
        /// </summary>
        public String DownloadFolder
        {
            get
            {
                return this.downloadFolder;
            }
            set
            {
                this.downloadFolder = value;
                OnPropertyChanged("DownloadFolder");
            }
        }
        public TachoShareAgent.Model.FileFormat FileType
        {
            get
            {
                return this.fileType;
            }
            set
            {
                // The equality check means bindings are notified only on a real change.
                if (!this.fileType.Equals(value))
                {
                    this.fileType = value;
                    OnPropertyChanged("FileType");
                }
            }
        }

        /// <summary>
        /// This property stays null until Refresh fills it. As an auto-property it raises no change
        /// notice when Refresh replaces it.
        /// </summary>
        public Dictionary<FileFormat, String> FileTypesWithCaptions { get; set; }

        public Boolean UnzipDriverFiles
        {
            get
            {
                return this.unzipDriverFiles;
            }
            set
            {
                if (!this.unzipDriverFiles.Equals(value))
                {
                    this.unzipDriverFiles = value;
                    OnPropertyChanged("UnzipDriverFiles");
                }
            }
        }

        /// <summary>
        /// Reads true only when the Run key holds a string under the product name equal to this
        /// executable's path. A value pointing at another copy reads as false.
        /// </summary>
        public Boolean RunAtStartup
        {
            get
            {
                Object runAtStartupValue = this.startUpRegistryKey?.GetValue(Application.ProductName);

                Boolean runningAtStart = false;
                // Is running at start 
                if (runAtStartupValue is String)
                {
                    runningAtStart = ((String)runAtStartupValue).Equals(Application.ExecutablePath);
                }

                return runningAtStart;
            }
            set
            {
                if (value)
                {
                    this.startUpRegistryKey?.SetValue(Application.ProductName, Application.ExecutablePath);
                }
                else
                {
                    // Passing false as the second argument makes a missing value not an error, so
                    // turning startup off twice is harmless.
                    this.startUpRegistryKey?.DeleteValue(Application.ProductName, false);
                }
            }
        }

        /// <summary>
        /// Unlike the other options, this one goes straight to the repository. Reading it writes
        /// "False" when the entry is absent, and the setter saves at once, without waiting for
        /// SaveSettings or raising a change notice.
        /// </summary>
        public bool VehiclesAndDriversInSameFolder
        {
            get
            {
                if (!settingRepository.ExistSetting(SettingsEnum.vehicles_and_drivers_in_the_same_folder))
                {
                    settingRepository.SetValue(SettingsEnum.vehicles_and_drivers_in_the_same_folder, false.ToString());
                }
                return Boolean.Parse(settingRepository.GetSetting(SettingsEnum.vehicles_and_drivers_in_the_same_folder).value);
            }
            set
            {
                settingRepository.SetValue(SettingsEnum.vehicles_and_drivers_in_the_same_folder, value.ToString());
            }
        }

        #region Events
        /// <summary>
        /// Acts only when the dialog returns OK. A folder that fails the write check shows a
        /// message and leaves DownloadFolder unchanged, although the dialog's SelectedPath keeps
        /// the rejected folder.
        /// </summary>
        private void BrowseFolder()
        {
            if (this.folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!CheckWritePermission(this.folderBrowserDialog.SelectedPath))
                {
                    System.Windows.Forms.MessageBox.Show(Strings.settings_permissions_error, "TachoShare");
                    return;
                }

                this.DownloadFolder = this.folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Order: clear the saved flag, check write access, create subfolders, store three values,
        /// then set the flag and notify. An early return leaves nothing stored and SaveSettings
        /// false.
        /// </summary>
        private void SaveSettings()
        {
            // Verificación de los valores introducidos
            this.SettingsSaved = false;
            if (!CheckWritePermission(this.DownloadFolder))
            {
                System.Windows.Forms.MessageBox.Show(Strings.settings_permissions_error, "TachoShare");
                return;
            }

            // Creación de las carpetas
            if (Boolean.Parse(settingRepository.GetSetting(SettingsEnum.vehicles_and_drivers_in_the_same_folder).value)) {
                Directory.CreateDirectory(Path.Combine(this.DownloadFolder, "files"));
            }
            else {
                Directory.CreateDirectory(Path.Combine(this.DownloadFolder, "drivers"));
                Directory.CreateDirectory(Path.Combine(this.DownloadFolder, "vehicles"));
            }

            // Guardado
            this.settingRepository.SetValue(SettingsEnum.shared_folder, this.DownloadFolder);
            this.settingRepository.SetValue(SettingsEnum.file_type, this.FileType.ToString());
            this.settingRepository.SetValue(SettingsEnum.unzip_driver_files, this.UnzipDriverFiles.ToString());

            // Notificación de éxito
            this.SettingsSaved = true;
            // This event is raised only after SettingsSaved is true, so listeners see the saved
            // state.
            this.OnNavigationChanged(this, new EventArgs());
        }

        /// <summary>
        /// Returns true only if the folder can be created and a file can be written in it. Any
        /// exception, including one from an empty or null path, yields false. The folder is created
        /// before the checks and remains even if a later step fails.
        /// </summary>
        private Boolean CheckWritePermission(String folderPath)
        {
            try
            {
                Directory.CreateDirectory(folderPath);
                foreach (FileSystemAccessRule rule in Directory.GetAccessControl(folderPath).GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
                {
                    if (rule.AccessControlType == AccessControlType.Allow)
                    {
                        break;
                    }
                }
                // Demand throws SecurityException when the code lacks full file access to the
                // path, and that is caught below as false.
                FileIOPermission fileIOPermission = new FileIOPermission(FileIOPermissionAccess.AllAccess, folderPath);
                fileIOPermission.Demand();
                // Creating a real file is the actual write test. DeleteOnClose removes the file
                // when the stream closes, so no file is left behind.
                using (FileStream fs = File.Create(Path.Combine(folderPath, "AccessTemp.txt"), 1, FileOptions.DeleteOnClose))
                {
                    fs.Close();
                }

                return true;
            }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (Exception) { }
            return false;
        }
        #endregion

        #region Events

        /// <summary>
        /// Raised by CloseSettingsCommand with this view model as sender.
        /// </summary>
        public event EventHandler SettingsClose;
        protected virtual void OnSettingsClose(object sender, EventArgs args)
        {
            if (SettingsClose != null)
            {
                SettingsClose(this, args);
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the format list so the V1C1 caption comes from the current Strings culture; DDD
        /// and TGD are fixed text. This must be called before views read FileTypesWithCaptions.
        /// </summary>
        public void Refresh()
        {
            this.FileTypesWithCaptions = new Dictionary<FileFormat, String>
            {
                { FileFormat.DDD, "DDD" },
                { FileFormat.TGD, "TGD" },
                { FileFormat.V1C1, Strings.settings_file_type_v1_c1 }
            };
        }
    }
}
