/*
 * Fetches the next application version and its installer through the TachoShare client and maps
 * the replies to model objects, returning null when a reply is missing.
 */
using System;
using System.Threading.Tasks;
using TachoShareAgent;
using TachoShareAgent.Model;
using TachoShareAgent.Service;
using TachoShareLibrary.Model;


namespace TachoShareAgentManager.Agent.Service
{
    public class AppVersionService : IAppVersionService
    {
        private readonly ITachoShareClient tachoShareClient;

        public AppVersionService(ITachoShareClient client)
        {
            tachoShareClient = client;
        }

        /// <summary>
        /// A null reply makes the property reads throw NullReferenceException, which becomes a null
        /// result; a NullReferenceException raised inside the client call is swallowed the same
        /// way.
        /// </summary>
        public async Task<AppVersion> GetNextAppVersion(string currentAppVersion)
        {
            try
            {
                AppVersionRest rest = await tachoShareClient.GetNextAppVersion(currentAppVersion);

                return new AppVersion(
                    rest.versionId,
                    rest.major,
                    rest.minor,
                    rest.patch,
                    rest.updateMandatory
                    );

            }
            catch (NullReferenceException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern as above: a null reply gives null instead of an Installer.
        /// </summary>
        public async Task<Installer> GetVersionInstaller(long versionId)
        {
            try
            {
                InstallerRest rest = await tachoShareClient.GetVersionInstaller(versionId);

                return new Installer(rest.installer);

            }
            catch (NullReferenceException)
            {
                return null;
            }
        }
    }
}
