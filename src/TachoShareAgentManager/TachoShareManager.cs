/*
 * Wraps an agent object, maps its status and error callbacks onto local enum values, and forwards
 * them as parameterless events that the UI subscribes to. Initialise must run first. It creates
 * the agent with a nested callback object that routes notifications back here, then asks the agent
 * in the background for its status. Sync start and status refresh run agent calls on pool threads
 * without waiting. The update check blocks on each agent call, shows dialogs, and ends the process
 * when a mandatory update is refused or its download fails.
 */
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TachoShareAgentManager.Agent.Utils;
using TachoShareLibrary;
using TachoShareLibrary.Model;
using TachoShareLibrary.Utils;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TachoShareAgentManager
{
    /// <summary>
    /// This class manages the TachoShare agent
    /// </summary>
    public class TachoShareManager : ITachoShareManager
    {
        /// <summary>
        /// Neither event carries arguments, so subscribers learn what changed from agentStatus and
        /// Error.
        /// </summary>
        public delegate void StatusChangeEvent();

        public delegate void ErrorEvent();

        private readonly ILog logger;
        private IAgent agent;
        /// <summary>
        /// The field is static, so it holds the callback from the most recent CreateAgent call. The
        /// agent receives that callback when it is constructed.
        /// </summary>
        private static IAgentCallback agentStatusCallback;
        public event StatusChangeEvent OnStatusChange;
        public event ErrorEvent OnError;

        private static readonly ILogFactory loggerFactory = new CommonLoggingFactory();

        public TachoShareManager()
        {
            agentStatus = TachoShareStatus.Stopped;
            logger = loggerFactory.GetTypeLogger<TachoShareManager>();
            currentAppVersion = currentAppVersion.Substring(0, currentAppVersion.LastIndexOf('.'));
        }

        public TachoShareStatus agentStatus { get; set; }

        private string currentAppVersion =
                Assembly.GetExecutingAssembly()
                        .GetName()
                        .Version.ToString();

        /// <summary>
        /// Only Ready counts as available. AgentStatusChange maps agent states to Running, Idle or
        /// Stopped, none of which is Ready.
        /// </summary>
        public bool IsAgentAvailable()
        {
            return agentStatus == TachoShareStatus.Ready;
        }

        public void AgentStatusChange(AgentStatus status)
        {
            // An agent state without a case leaves agentStatus unchanged, but subscribers are
            // still notified.
            switch (status)
            {
                case AgentStatus.Running:
                    agentStatus = TachoShareStatus.Running;
                    break;

                case AgentStatus.Idle:
                    agentStatus = TachoShareStatus.Idle;
                    break;

                case AgentStatus.Stopped:
                    agentStatus = TachoShareStatus.Stopped;
                    break;
            }
            OnStatusChange?.Invoke();
        }

        public TachoShareError Error { get; set; }

        public void SetError(AgentError agentError)
        {
            // An error value without a case keeps the previous Error, and OnError fires
            // regardless.
            switch (agentError)
            {
                case AgentError.GENERAL_ERROR:
                    Error = TachoShareError.ServerError;
                    break;

                case AgentError.FILESYSTEM_ERROR:
                    Error = TachoShareError.FolderError;
                    break;

                case AgentError.SERVER_UNAUTHORIZED:
                    Error = TachoShareError.CredentialsError;
                    break;

                case AgentError.INVALID_SETTINGS:
                    Error = TachoShareError.SettingsError;
                    break;
            }
            OnError?.Invoke();
        }

        public void Initialise()
        {
            // A new manager starts as Stopped, so its first Initialise moves it to Idle before the
            // agent reports anything.
            if (agentStatus == TachoShareStatus.Stopped)
            {
                agentStatus = TachoShareStatus.Idle;
            }
            // The agent must exist before RefreshStatus, which calls it.
            CreateAgent();
            RefreshStatus();
        }

        public void Terminate()
        {
            // Sync is stopped only when the status is Running. The status is then set to Stopped
            // here, without waiting for an agent callback.
            if (agentStatus == TachoShareStatus.Running)
            {
                StopSync();
            }
            agentStatus = TachoShareStatus.Stopped;
        }

        private void CreateAgent()
        {
            agentStatusCallback = new AgentStatusCallback(this);
            agent = new TachoShareAgent.TachoShareAgent(agentStatusCallback, loggerFactory);
        }

        public void Login(String wfAccount, String wfUser, String wfPassword, bool rememberMe)
        {
            agent.Login(wfAccount, wfUser, wfPassword, rememberMe);
            OnStatusChange?.Invoke();
        }

        public void StartSync()
        {
            // The sync task is not awaited and its result is discarded. The error reset and both
            // events below therefore happen at once, possibly before the agent has started.
            Task.Run(() => { return agent.StartSync(); });

            // Error is cleared before OnError fires, so subscribers see the cleared state.
            Error = TachoShareError.None;

            OnStatusChange?.Invoke();
            OnError?.Invoke();
        }

        public void CheckForUpdates(bool ignoreAllConditions)
        {
            try
            {
                AppVersion nextAppVersion = null;
                // Wait blocks the caller until the agent answers, and a null result means no
                // update is offered. Agent exceptions arrive wrapped in an AggregateException,
                // which the catch below does not handle, so they propagate to the caller.
                Task.Run<AppVersion>(() => nextAppVersion = agent.GetNextAppVersion(currentAppVersion, ignoreAllConditions)).Wait();

                if (nextAppVersion != null)
                {
                    AppVersionUpdateUtils updateUtils = new AppVersionUpdateUtils(logger, NodaTime.SystemClock.Instance);

                    // OK means the user accepted the update. Ignore settings left by earlier
                    // refusals are cleared before the download.
                    if (updateUtils.ShowAppUpdateDialog(nextAppVersion, currentAppVersion).Equals(DialogResult.OK))
                    {
                        updateUtils.ClearIgnoreUpdateUntilDateSetting();

                        updateUtils.ClearLastUpdateVersionIgnored();

                        byte[] nextAppVersionInstaller = null;

                        // The download also blocks, and a null installer counts as a failed
                        // download.
                        Task.Run<byte[]>(() => nextAppVersionInstaller = agent.StartInstallerDownload(nextAppVersion.versionId)).Wait();

                        if (nextAppVersionInstaller != null)
                        {
                            updateUtils.StoreTheInstaller(nextAppVersion, nextAppVersionInstaller);
                        }
                        else
                        {
                            updateUtils.ShowUpdateResultDialog(Localization.Strings.autoupdate_result_error_header, Localization.Strings.autoupdate_result_error_message);

                            // A failed mandatory download ends the process through the catch below
                            // instead of leaving the old version running.
                            if (nextAppVersion.updateMandatory)
                            {
                                throw new CloseTachoshareException("Prevent the use of a deprecated version after experimenting an unexpected error when downloading the installer");
                            }
                        }
                    }
                    else
                    {
                        // Refusing a mandatory update closes the application. Refusing an optional
                        // one records its version and then sets or clears the ignore-until date,
                        // depending on the form's ignore choice.
                        if (nextAppVersion.updateMandatory)
                        {
                            throw new CloseTachoshareException("Prevent the use of a deprecated version after canceling a mandatory update");
                        }

                        updateUtils.SetLastUpdateVersionIgnoredSetting(nextAppVersion.VersionNumberToString());

                        if (updateUtils.updateForm.IsTheUpdateIgnored())
                        {
                            updateUtils.ClearIgnoreUpdateUntilDateSetting();
                        }
                        else
                        {
                            updateUtils.SetIgnoreUpdateUntilDateSetting();
                        }
                    }
                }
            }
            catch (CloseTachoshareException e)
            {
                logger.Warn("TachoShare was closed when during the update process. Reason: " + e.Message);

                // Exit code 0 ends the whole process at once, from whichever thread called
                // CheckForUpdates.
                Environment.Exit(0);
            }
        }

        public void StopSync()
        {
            agent.StopSync();
            OnStatusChange?.Invoke();
        }

        public void RevokeRefreshToken()
        {
            agent.RevokeRefreshToken();
            OnStatusChange?.Invoke();
        }

        public void RefreshStatus()
        {
            // The agent reports status through the callback rather than a return value. Any
            // exception is discarded, so a failure leaves the current status unchanged.
            Task.Run(() =>
            {
                try
                {
                    agent.NotifyStatus();
                }
                catch (Exception)
                {
                }
            });            
        }

        /// <summary>
        /// Bridges the agent's callback interface to the manager that created it, forwarding each
        /// status and error notification to that manager.
        /// </summary>
        public class AgentStatusCallback : IAgentCallback
        {
            private readonly TachoShareManager agentManager;

            public AgentStatusCallback(TachoShareManager tachoshareManager)
            {
                agentManager = tachoshareManager;
            }

            public void NotifyAgentStatus(AgentStatus status)
            {
                agentManager.AgentStatusChange(status);
            }

            public void NotifyError(AgentError error)
            {
                agentManager.SetError(error);
            }
        }

        /// <summary>
        /// Gives the agent Common.Logging loggers named after the type that asks for them.
        /// </summary>
        private class CommonLoggingFactory : ILogFactory
        {
            public ILog GetTypeLogger<T>() where T : class
            {
                return LogManager.GetLogger<T>();
            }
        }
    }
}
