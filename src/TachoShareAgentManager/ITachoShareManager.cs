/*
 * Declares the status values, error kinds and control operations through which an agent is
 * managed: availability checks, setup and teardown, login and token revocation, starting and
 * stopping sync, status refresh and update checks.
 */
using System;

namespace TachoShareAgentManager
{
    public enum TachoShareStatus
    {
        Idle,
        Ready,
        Running,
        Stopped
    }

    public enum TachoShareError
    {
        ServerError,
        FolderError,
        CredentialsError,
        SettingsError,
        /// <summary>
        /// None marks the absence of an error among the listed kinds.
        /// </summary>
        None
    }

    public interface ITachoShareManager
    {
        TachoShareError Error { get; set; }
        TachoShareStatus agentStatus { get; set; }

        bool IsAgentAvailable();
        void Initialise();
        void Terminate();
        void Login(String accountName, String username, String password, Boolean rememberMe);
        void RevokeRefreshToken();
        void StartSync();
        void StopSync();
        void RefreshStatus();
        void CheckForUpdates(Boolean ignoreAllConditions);
    }
}
