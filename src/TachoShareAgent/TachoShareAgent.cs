/*
 * Runs the agent side of tachograph file synchronisation: it authenticates against the server,
 * downloads vehicle and driver data through per-run services, and reports status and errors back
 * to a manager through a callback channel. Login stores the account details, and when remember-me
 * is set, encrypted tokens, in the settings repository. StartSync restores those tokens and builds
 * a FileService from stored settings. It then syncs vehicles, then drivers, and schedules the next
 * run one hour later. The cancelToken and syncSemaphore fields exist only while a run is in
 * progress, and they let StopSync cancel that run and block until it ends. Update checks and
 * installer downloads reuse the same token handling and map server errors onto AgentError values.
 */
namespace TachoShareAgent
{
    using Common.Logging;
    using Model;
    using NodaTime;
    using NodaTime.TimeZones;
    using Service;
    using System;
    using System.Net.Http;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using Timer = System.Timers.Timer;
    using TachoShareLibrary;
    using TachoShareLibrary.Model;
    using TachoShareLibrary.Repository;
    using Utils;
    using TachoShareAgentManager.Agent.Service;
    using System.IO;

    public class TachoShareAgent : IAgent
    {
        /// <summary>
        /// Static, so every instance shares the factory passed to the most recent constructor call;
        /// CreateFileService hands it to each new FileService.
        /// </summary>
        private static ILogFactory loggerFactory;
        private readonly ITachoShareClient restClient;
        private readonly IAuthenticator authn;

        /// <summary>
        /// Created at the start of each StartSync run and set back to null at its end; StopSync and
        /// AfterSync use the null-conditional operator because outside a run it is null.
        /// </summary>
        private CancellationTokenSource cancelToken;
        /// <summary>
        /// Starts with zero permits and a maximum of one, so StopSync's Wait blocks until the end
        /// of the run, or AfterSync on an authorization failure, releases it.
        /// </summary>
        private SemaphoreSlim syncSemaphore;

        private readonly ILog logger;
        /// <summary>
        /// Replaced by a new one-shot timer in ScheduleNewSync each time a run finishes without
        /// cancellation.
        /// </summary>
        private Timer syncTimer;
        private AgentStatus agentStatus;
        private IAgentCallback agentCallback;
        private readonly IRepositoriesFactory repositoriesFactory;
        private readonly IAppVersionService appVersionService;

        /// <summary>
        /// Builds the authenticator, REST client, repositories and update service itself from the
        /// manager's logger factory.
        /// </summary>
        public TachoShareAgent(IAgentCallback agentCallback, ILogFactory managerLoggerFactory)
        {
            loggerFactory = managerLoggerFactory;
            this.agentCallback = agentCallback;
            // Makes relative paths resolve against the application folder instead of the host
            // process's starting directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            this.logger = loggerFactory.GetTypeLogger<TachoShareAgent>();
            this.authn = new Authenticator(loggerFactory);
            this.restClient = new TachoShareClientRest(loggerFactory, authn);
            this.repositoriesFactory = new RepositoriesFactory();
            this.appVersionService = new AppVersionService(restClient);

            this.syncTimer = new Timer { Enabled = false };
            this.agentStatus = AgentStatus.Idle;
        }

        /// <summary>
        /// Takes the collaborators from outside; only the update service is still built here, on
        /// top of the supplied REST client.
        /// </summary>
        public TachoShareAgent(ILog logger,
                                IAuthenticator authn,
                                ITachoShareClient restClient,
                                IRepositoriesFactory repositoriesFactory,
                                IAgentCallback agentCallback,
                                ILogFactory managerLoggerFactory)
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            loggerFactory = managerLoggerFactory;
            this.logger = logger;
            this.authn = authn;
            this.restClient = restClient;
            this.repositoriesFactory = repositoriesFactory;
            this.agentCallback = agentCallback;
            this.appVersionService = new AppVersionService(restClient);

            this.syncTimer = new Timer { Enabled = false };
            this.agentStatus = AgentStatus.Idle;
        }

        public AgentStatus AgentStatus
        {
            get { return agentStatus; }
        }

        /// <summary>
        /// With no callback held, it borrows the callback channel of the current WCF operation,
        /// which exists only while a manager call is being served. After a failed notification the
        /// callback is dropped, so the next call looks it up again.
        /// </summary>
        public void NotifyStatus()
        {
            if (agentCallback == null && OperationContext.Current != null)
            {
                agentCallback = OperationContext.Current.GetCallbackChannel<IAgentCallback>();
            }
            if (agentCallback != null)
            {
                try
                {
                    agentCallback.NotifyAgentStatus(agentStatus);
                }
                catch (Exception e)
                {
                    logger.Error("Cannot notify status to TachoShareManager", e);
                    agentCallback = null;
                }
            }
            else
            {
                logger.Warn("Cannot notify status to TachoShareManager");
            }
        }

        /// <summary>
        /// Uses the same callback lookup and the same drop-on-failure rule as NotifyStatus.
        /// </summary>
        public void NotifyError(AgentError error)
        {
            if (agentCallback == null && OperationContext.Current != null)
            {
                agentCallback = OperationContext.Current.GetCallbackChannel<IAgentCallback>();
            }

            if (agentCallback != null)
            {
                try
                {
                    agentCallback.NotifyError(error);
                }
                catch (Exception e)
                {
                    logger.Error("Cannot notify error to TachoShareManager", e);
                    agentCallback = null;
                }
            }
            else
            {
                logger.Warn("Cannot notify error to TachoShareManager");
            }
        }

        /// <summary>
        /// Blocks on the asynchronous login, then saves the account details and current token. Wait
        /// wraps failures in an AggregateException, so the innermost exception is dug out and
        /// rethrown to the manager as a WCF fault.
        /// </summary>
        public void Login(string accountName, string username, string password, bool rememberMe)
        {
            try
            {
                this.authn.Login(accountName, username, password).Wait();
                // Remember-me is saved before the token because StoreTokenInDb reads that flag to
                // decide whether to persist tokens.
                StoreLoginInfoInDb(username, accountName, rememberMe);
                StoreTokenInDb(authn.AuthToken);
            }
            catch (Exception e)
            {
                Exception innermostException = e;
                while (innermostException.InnerException != null)
                    innermostException = innermostException.InnerException;

                // A null result means there is no server response to show, which selects the
                // generic log message below.
                var statusAndContent = ServerResponseException.Format(innermostException);
                if (statusAndContent != null)
                {
                    logger.ErrorFormat("Error on login with server response: {0}", statusAndContent);
                }
                else
                {
                    logger.Error("Exception during login", e);
                }
                throw new FaultException<AgentFault>(new AgentFault(innermostException));
            }
        }

        public void RevokeRefreshToken()
        {
            authn.RevokeRefreshToken();
        }

        /// <summary>
        /// Only one run at a time: any status other than Idle returns at once. Each service task is
        /// chained through ContinueWith into AfterSync, so a failed or cancelled vehicle sync is
        /// absorbed and the driver sync still starts.
        /// </summary>
        public async Task StartSync()
        {
            if (agentStatus != AgentStatus.Idle)
            {
                logger.InfoFormat("No sync started as agent in status {0}", this.agentStatus);
                return;
            }
            IFileService fileService;
            try
            {
                // Settings problems end the call before the status becomes Running, so the agent
                // stays Idle and the manager only receives INVALID_SETTINGS.
                fileService = CreateFileService();
            }
            catch (InvalidSettingsException e)
            {
                logger.InfoFormat("Could not create FileService: {0}", e.Message);
                NotifyError(AgentError.INVALID_SETTINGS);
                return;
            }
            // Loads tokens saved by an earlier remember-me login so the run can authenticate
            // without a new login.
            RecoverTokensFromDb();
            // Disables the previous timer so it cannot fire again while this run is active.
            this.syncTimer.Enabled = false;
            agentStatus = AgentStatus.Running;
            NotifyStatus();
            VehicleService vehicleService = new VehicleService(restClient, repositoriesFactory.GetVehicleRepository(), fileService);
            DriverService driverService = new DriverService(restClient, repositoriesFactory.GetDriverRepository(), fileService);
            this.cancelToken = new CancellationTokenSource();
            this.syncSemaphore = new SemaphoreSlim(0, 1);

            // ContinueWith yields a task that completes after AfterSync returns, so this await
            // does not rethrow the vehicle task's fault or cancellation.
            await vehicleService.GetVehiclesData(this.cancelToken).ContinueWith(t => { AfterSync(t, "vehicles"); });
            await driverService.GetDriversData(this.cancelToken).ContinueWith(t => { AfterSync(t, "drivers"); });
            // The attempt date is stored whether or not either sync succeeded.
            UpdateLastSyncDate();
            // A cancelled run, from StopSync or an invalid token, leaves no timer armed, so
            // syncing stays off until StartSync is called again.
            if (!this.cancelToken.IsCancellationRequested)
                ScheduleNewSync();
            agentStatus = AgentStatus.Idle;
            NotifyStatus();
            // Releases the permit StopSync may be waiting for; the field is already null if
            // AfterSync released it after an authorization error.
            this.syncSemaphore?.Release();

            //Clear the references for the cancellation token and the sync semaphore
            this.cancelToken = null;
            this.syncSemaphore = null;

            // Saves the token again because it may have changed during the run; StoreTokenInDb
            // writes it only when remember-me is stored as true.
            StoreTokenInDb(authn.AuthToken);
        }

        private void StoreLoginInfoInDb(string userName, string accountName, bool rememberMe)
        {
            ISettingRepository settingRepository = this.repositoriesFactory.GetSettingRepository();
            settingRepository.SetEncryptedValue(SettingsEnum.PERSISTENT_USERNAME, userName);
            settingRepository.SetEncryptedValue(SettingsEnum.PERSISTENT_ACCOUNT_NAME, accountName);
            settingRepository.SetValue(SettingsEnum.PERSISTENT_REMEMBER_ME, rememberMe.ToString());
        }

        /// <summary>
        /// Writes tokens only when PERSISTENT_REMEMBER_ME holds "True" in any letter case, which
        /// matches bool.ToString output from StoreLoginInfoInDb; a missing setting counts as false.
        /// </summary>
        private void StoreTokenInDb(Token token)
        {
            ISettingRepository settingRepository = this.repositoriesFactory.GetSettingRepository();
            Setting reasonableToStoreTokensSetting = settingRepository.GetSetting(SettingsEnum.PERSISTENT_REMEMBER_ME);
            if (bool.TrueString.Equals(reasonableToStoreTokensSetting?.value, StringComparison.OrdinalIgnoreCase))
            {
                settingRepository.SetEncryptedValue(SettingsEnum.PERSISTENT_ACCESS_TOKEN, token.AccessToken);
                settingRepository.SetEncryptedValue(SettingsEnum.PERSISTENT_REFRESH_TOKEN, token.RefreshToken);
            }
        }

        /// <summary>
        /// Leaves the current token untouched unless both encrypted values are present.
        /// </summary>
        private void RecoverTokensFromDb()
        {
            ISettingRepository settingRepository = this.repositoriesFactory.GetSettingRepository();
            Setting access = settingRepository.GetEncryptedSetting(SettingsEnum.PERSISTENT_ACCESS_TOKEN);
            Setting refresh = settingRepository.GetEncryptedSetting(SettingsEnum.PERSISTENT_REFRESH_TOKEN);

            if (access != null && refresh != null)
            {
                authn.AuthToken = new Token
                {
                    AccessToken = access.value,
                    RefreshToken = refresh.value
                };
            }
        }

        /// <summary>
        /// Maps each inner exception of a failed sync task to an AgentError for the manager. A
        /// server response mentioning invalid_token or invalid_grant also stops the timer, cancels
        /// the whole run and releases the semaphore early.
        /// </summary>
        private void AfterSync(Task task, string syncItems)
        {
            if (task.IsCanceled)
            {
                logger.WarnFormat("Cancelled {0} synchronization", syncItems);
            }
            else if (task.IsFaulted)
            {
                foreach (Exception e in task.Exception.InnerExceptions)
                {
                    if (e is ServerResponseException)
                    {
                        var statusAndContent = ServerResponseException.Format(e);
                        if (statusAndContent != null)
                        {
                            logger.ErrorFormat("Error {0} synchronization, server response: {1}", syncItems, statusAndContent);
                            if (statusAndContent.Contains("invalid_token") || statusAndContent.Contains("invalid_grant"))
                            {
                                // Releasing and nulling here keeps the end of StartSync from
                                // releasing a second time, which would exceed the maximum count of
                                // one and throw SemaphoreFullException.
                                this.syncSemaphore?.Release();
                                this.syncSemaphore = null;
                                NotifyError(AgentError.SERVER_UNAUTHORIZED);
                                this.syncTimer.Stop();
                                this.cancelToken?.Cancel();
                            }
                            else
                            {
                                NotifyError(AgentError.GENERAL_ERROR);
                            }
                        }
                        else
                        {
                            NotifyError(AgentError.GENERAL_ERROR);
                        }
                    }
                    else if (e is UnauthorizedAccessException || e is DirectoryNotFoundException)
                    {
                        // Permission and missing-directory errors are reported separately as
                        // FILESYSTEM_ERROR; every other non-server exception ends as
                        // GENERAL_ERROR.
                        NotifyError(AgentError.FILESYSTEM_ERROR);
                    }
                    else if (e is HttpRequestException)
                    {
                        NotifyError(AgentError.GENERAL_ERROR);
                    }
                    else
                    {
                        NotifyError(AgentError.GENERAL_ERROR);
                    }
                    logger.ErrorFormat("Error {0} synchronization", e, syncItems);
                }
            }
            else
            {
                logger.InfoFormat("Completed {0} synchronization", syncItems);
            }
        }

        /// <summary>
        /// Stops the timer, requests cancellation of a running sync, then blocks until that run
        /// releases the semaphore. With no run in progress both fields are null and it returns at
        /// once.
        /// </summary>
        public void StopSync()
        {
            logger.InfoFormat("Stopping agent");
            this.syncTimer.Stop();
            this.cancelToken?.Cancel();
            this.syncSemaphore?.Wait();
            logger.Info("StopSync done");
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, and this handler blocks that
        /// thread until the whole sync run finishes.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            StartSync().Wait();
        }

        /// <summary>
        /// Creates a fresh one-shot timer, with AutoReset false, that fires once after one hour;
        /// the run it starts schedules the following one. For example, a run ending at 10:15 local
        /// time logs and fires at 11:15.
        /// </summary>
        private void ScheduleNewSync()
        {
            Duration nextSyncIn = Duration.FromHours(1);
            Instant nextSyncInstant = SystemClock.Instance.GetCurrentInstant() + nextSyncIn;
            logger.InfoFormat("Next sync scheduled for: {0}",
                              nextSyncInstant.InZone(DateTimeZoneProviders.Tzdb.GetSystemDefault()).ToString("yyyy-MM-dd HH:mm:ss", null));
            this.syncTimer = new Timer
            {
                Enabled = true,
                AutoReset = false,
                Interval = nextSyncIn.TotalMilliseconds
            };
            this.syncTimer.Elapsed += OnTimedEvent;
        }

        /// <summary>
        /// Reads the four export settings. A missing one throws InvalidSettingsException, which
        /// StartSync turns into INVALID_SETTINGS.
        /// </summary>
        private IFileService CreateFileService()
        {
            ISettingRepository settingRepository = this.repositoriesFactory.GetSettingRepository();
            var fileFormatSettings = settingRepository.GetSetting(SettingsEnum.file_type);
            var unzipDriverFilesSettings = settingRepository.GetSetting(SettingsEnum.unzip_driver_files);
            var sameFolderSettings = settingRepository.GetSetting(SettingsEnum.vehicles_and_drivers_in_the_same_folder);
            var exportPathSettings = settingRepository.GetSetting(SettingsEnum.shared_folder);

            if (fileFormatSettings == null || exportPathSettings == null || unzipDriverFilesSettings == null || sameFolderSettings == null)
            {
                throw new InvalidSettingsException("The required settings were not defined in the database");
            }
            // bool.Parse accepts only true/false text in any case; anything else throws
            // FormatException, which StartSync does not catch.
            bool unzipDriverFiles = bool.Parse(unzipDriverFilesSettings.value);
            bool storeFilesInOneFolder = bool.Parse(sameFolderSettings.value);

            FileFormat exportFormat;
            try
            {
                exportFormat = (FileFormat)Enum.Parse(typeof(FileFormat), fileFormatSettings.value);
            }
            catch (Exception)
            {
                // An unparsable file format is deleted from the settings, so the next attempt
                // reports the setting as missing instead of failing to parse it again.
                settingRepository.Delete(fileFormatSettings);
                throw new InvalidSettingsException(string.Format("Could not parse the value of {0} as FileFormat", fileFormatSettings.value));
            }
            return new FileService(restClient, exportFormat, exportPathSettings.value, unzipDriverFiles, storeFilesInOneFolder, loggerFactory);
        }

        private void UpdateLastSyncDate()
        {
            var settingRepository = repositoriesFactory.GetSettingRepository();
            settingRepository.SetValue(SettingsEnum.LAST_ATTEMPTED_SYNCHRONIZATION_DATE, new Utils.DateUtils(SystemClock.Instance).GetCurrentLocalTimeInGeneralIsoFormat());
        }

        /// <summary>
        /// Blocks on the update search, where null means no newer version or an error already
        /// reported. A found version is returned if the caller ignores conditions, the update is
        /// mandatory, or the user has not postponed this exact version.
        /// </summary>
        public AppVersion GetNextAppVersion(string currentAppVersion, bool ignoreAllConditions)
        {
            var nextAppVersion = SearchForUpdates(currentAppVersion).Result;
            if (nextAppVersion != null &&
                (ignoreAllConditions || nextAppVersion.updateMandatory ||
                !IsVersionIgnoredByUser(nextAppVersion)))
            {
                return nextAppVersion;
            }
            return null;
        }

        public byte[] StartInstallerDownload(long nextAppVersionId)
        {
            // Blocks on the download and yields null after any failure, which
            // UpdateProcessErrorHandling has already reported.
            return DownloadTheInstaller(nextAppVersionId).Result;
        }

        private async Task<AppVersion> SearchForUpdates(string currentVersion)
        {
            // Update checks can run without a prior sync, so persisted tokens are loaded on
            // demand.
            if(authn.AuthToken == null)
            {
                RecoverTokensFromDb();
            }
            try
            {
                AppVersion nextAppVersion = await appVersionService.GetNextAppVersion(currentVersion);
                // Persists the token after a successful call, since the authenticator may have
                // replaced it.
                StoreTokenInDb(authn.AuthToken);
                return nextAppVersion;
            } 
            catch (Exception e)
            {
                UpdateProcessErrorHandling(e);
                return null;
            }
        }

        private async Task<byte[]> DownloadTheInstaller(long versionId)
        {
            if (authn.AuthToken == null)
            {
                RecoverTokensFromDb();
            }

            try
            {
                logger.Info("Starting installer download for version " + versionId.ToString());
                Installer receivedInstaller = await appVersionService.GetVersionInstaller(versionId);
                StoreTokenInDb(authn.AuthToken);
                return receivedInstaller.installer;
            }
            catch (Exception e)
            {
                UpdateProcessErrorHandling(e);
                return null;
            }
        }

        /// <summary>
        /// Applies the same invalid_token/invalid_grant test as AfterSync, but only notifies the
        /// manager and leaves any timer or running sync alone.
        /// </summary>
        private void UpdateProcessErrorHandling(Exception e)
        {
            if (e is ServerResponseException)
            {
                logger.Warn("Throwing exception when checking for updates: " + e);
                var statusAndContent = ServerResponseException.Format(e);
                if (statusAndContent != null)
                {
                    if (statusAndContent.Contains("invalid_token") || statusAndContent.Contains("invalid_grant"))
                    {
                        NotifyError(AgentError.SERVER_UNAUTHORIZED);
                        return;
                    }
                }
                NotifyError(AgentError.GENERAL_ERROR);
            }
            else
            {
                logger.Warn("Throwing unexpected exception when checking for updates: " + e);
                NotifyError(AgentError.GENERAL_ERROR);
            }
        }

        /// <summary>
        /// True only when the stored ignored version equals this version's string and either no
        /// remind-until date is stored or that date is still in the future. For example, a matching
        /// version with a remind date of tomorrow gives true; once the date has passed, the update
        /// is offered again.
        /// </summary>
        private bool IsVersionIgnoredByUser(AppVersion nextAppVersion)
        {
            var settingRepository = repositoriesFactory.GetSettingRepository();
            if (settingRepository.ExistSetting(SettingsEnum.autoupdateLastVersionIgnored))
            {
                bool isIgnoredByUser = settingRepository.GetSetting(SettingsEnum.autoupdateLastVersionIgnored).value.Equals(nextAppVersion.VersionNumberToString());
                if (isIgnoredByUser && settingRepository.ExistSetting(SettingsEnum.autoupdateIgnoreUpdateUntilDate))
                {
                    // DateTime.Parse uses the current culture, so the stored date must be in a
                    // form that culture accepts.
                    var remindDate = LocalDateTime.FromDateTime(DateTime.Parse(settingRepository.GetSetting(SettingsEnum.autoupdateIgnoreUpdateUntilDate).value));
                    var currentDate = new Utils.DateUtils(SystemClock.Instance).GetCurrentLocalTime();
                    return remindDate.CompareTo(currentDate) > 0;
                }
                return isIgnoredByUser;
            }
            return false;
        }
    }
}
