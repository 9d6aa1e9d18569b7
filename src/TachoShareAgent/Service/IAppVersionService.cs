/*
 * Declares how the agent asks for the next application version and fetches an installer by version
 * id.
 */
using System;
using System.Threading.Tasks;

using Common.Logging;

namespace TachoShareAgent.Service
{
    public interface IAppVersionService
    {
        Task<TachoShareLibrary.Model.AppVersion> GetNextAppVersion(String currentAppVersion);
        Task<TachoShareLibrary.Model.Installer> GetVersionInstaller(Int64 versionId);
    }
}
