using System.Threading.Tasks;
using TachoShareLibrary.Model;

namespace TachoShareLibrary
{
    /// <summary>
    /// What the manager asks of the agent that signs in, syncs and looks for updates.
    /// </summary>
    public interface IAgent
    {
        void Login(string accountName, string username, string password, bool rememberMe);
        Task StartSync();
        void StopSync();
        void RevokeRefreshToken();
        void NotifyStatus();
        AppVersion GetNextAppVersion(string currentAppVersion, bool ignoreAllConditions);
        byte[] StartInstallerDownload(long nextAppVersionId);
    }
}
