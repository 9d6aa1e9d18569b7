/*
 * Shared test setup. One fixture per run starts the stub server and redirects the program's store
 * into a temporary folder, and every class derived from ServerTest joins one collection so it
 * reuses that fixture. Each test's constructor wipes the server data and the stored settings,
 * vehicles and drivers, then writes one account. Helpers add server files, save settings, start a
 * signed-in manager and run a sync until the agent is idle again. Parallel runs are disabled for
 * the assembly because all tests share the environment variable, the store file and the server
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Logging;
using NodaTime;
using NodaTime.Extensions;
using TachoShareAgentManager;
using TachoShareLibrary;
using TachoShareLibrary.Repository;
using TachoShareLibrary.Utils;
using TachoShareServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TachoShare.Tests
{
    /// <summary>
    /// Starts the stand-in server on the port that App.config names, and points the user's local
    /// application data folder (the program's store) at a folder of the test run.
    /// </summary>
    public sealed class TestFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per run keeps separate runs from sharing or deleting each other's folders.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tachoshare-tests-" + Guid.NewGuid().ToString("N"));
        public readonly StubServer Server;

        public TestFixture()
        {
            // This must be set before any test computes a folder path, because on .NET under Linux
            // the local application data folder is derived from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "home"));
            Server = new StubServer(Path.Combine(Root, "server"), 47611, 300);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
            // Stops the server before recursively deleting Root, which includes the server's data
            // folder and every test's download folder.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Classes marked with this collection share one TestFixture instance, which is created before
    /// their first test and disposed after their last.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<TestFixture>
    {
    }

    /// <summary>
    /// Each test starts with an empty store, a server holding one user and no files, and an
    /// empty download folder.
    /// </summary>
    [Collection("server")]
    public abstract class ServerTest
    {
        public const string Account = "fleet", User = "driver", Password = "secret";

        protected readonly TestFixture fixture;
        protected readonly string serverData, downloads;
        protected readonly RepositoriesFactory factory = new RepositoriesFactory();
        protected readonly ISettingRepository settings;
        protected readonly LocalDate today = SystemClock.Instance.InTzdbSystemDefaultZone().GetCurrentDate();

        protected ServerTest(TestFixture fixture)
        {
            this.fixture = fixture;
            serverData = Path.Combine(fixture.Root, "server");
            // A new GUID per test means each test downloads into a folder no earlier test used.
            // The folder itself is not created here.
            downloads = Path.Combine(fixture.Root, "downloads" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(serverData))
            {
                Directory.Delete(serverData, true);
            }
            Directory.CreateDirectory(serverData);
            // users.json gets a single entry that maps "driver@fleet" to the password.
            File.WriteAllText(Path.Combine(serverData, "users.json"), "{\"" + User + "@" + Account + "\": \"" + Password + "\"}");

            settings = factory.GetSettingRepository();
            // Only settings the store actually holds are deleted. A name for which GetSetting
            // returns null is skipped.
            foreach (SettingsEnum name in Enum.GetValues(typeof(SettingsEnum)))
            {
                Setting setting = settings.GetSetting(name);
                if (setting != null)
                {
                    settings.Delete(setting);
                }
            }
            ((IRepository<Vehicle>)factory.GetVehicleRepository()).DeleteAll();
            ((IRepository<Driver>)factory.GetDriverRepository()).DeleteAll();
        }

        protected static string Iso(LocalDate date)
        {
            return NodaTime.Text.LocalDatePattern.Iso.Format(date);
        }

        protected void AddVehicleFile(string vin, LocalDate date)
        {
            WriteServerFile(Path.Combine("vehicles", vin), Iso(date) + ".ddd", "vehicle " + vin + " " + Iso(date));
        }

        protected void AddDriverFile(string countryCode, string cardNumber, LocalDate date)
        {
            WriteServerFile(Path.Combine("drivers", countryCode, cardNumber), Iso(date) + ".ddd", "driver " + cardNumber + " " + Iso(date));
        }

        protected void WriteServerFile(string folder, string name, string content)
        {
            Directory.CreateDirectory(Path.Combine(serverData, folder));
            File.WriteAllText(Path.Combine(serverData, folder, name), content);
        }

        /// <summary>
        /// The values that the settings screen saves.
        /// </summary>
        protected void SaveSettings(string fileType = "DDD", bool unzipDriverFiles = false, bool oneFolder = false)
        {
            settings.SetValue(SettingsEnum.shared_folder, downloads);
            settings.SetValue(SettingsEnum.file_type, fileType);
            // Booleans are stored as their ToString text, that is True or False.
            settings.SetValue(SettingsEnum.unzip_driver_files, unzipDriverFiles.ToString());
            settings.SetValue(SettingsEnum.vehicles_and_drivers_in_the_same_folder, oneFolder.ToString());
        }

        /// <summary>
        /// The manager as the program starts it, signed in.
        /// </summary>
        protected TachoShareManager StartManager(bool rememberMe = true)
        {
            var manager = new TachoShareManager();
            manager.Initialise();
            manager.Login(Account, User, Password, rememberMe);
            return manager;
        }

        /// <summary>
        /// Starts a sync as Sync now does and waits until the agent is idle again; gives the errors
        /// the manager was told of.
        /// </summary>
        protected List<TachoShareError> Sync(TachoShareManager manager)
        {
            var statuses = new List<TachoShareStatus>();
            var errors = new List<TachoShareError>();
            // The wait below reads the status list while the handlers may add to it, so every
            // access to either list goes through its lock.
            TachoShareManager.StatusChangeEvent onStatus = () => { lock (statuses) statuses.Add(manager.agentStatus); };
            TachoShareManager.ErrorEvent onError = () => { lock (errors) errors.Add(manager.Error); };
            manager.OnStatusChange += onStatus;
            manager.OnError += onError;
            manager.StartSync();
            // The wait ends once a Running status has been seen and an Idle status follows it, so
            // an Idle reported before the sync does not count. For example, Idle, Running, Idle
            // ends the wait, while Idle alone does not. It gives up after 60000 ms.
            bool done = SpinWait.SpinUntil(() =>
            {
                lock (statuses)
                {
                    int running = statuses.IndexOf(TachoShareStatus.Running);
                    return running >= 0 && statuses.Skip(running).Contains(TachoShareStatus.Idle);
                }
            }, 60000);
            // The handlers are removed before the assert, so a sync that timed out does not leave
            // them attached to the manager.
            manager.OnStatusChange -= onStatus;
            manager.OnError -= onError;
            Assert.True(done, "the sync did not end");
            lock (errors) return errors.ToList();
        }

        /// <summary>
        /// The requests made since the given count whose URL contains the given path.
        /// </summary>
        protected List<string> FileRequests(int since, string path)
        {
            // since is a request count the caller took earlier, so only requests made after that
            // point are matched.
            return fixture.Server.Requests.Skip(since).Where(r => r.Contains(path)).ToList();
        }
    }

    public class TestLogFactory : ILogFactory
    {
        public ILog GetTypeLogger<T>() where T : class
        {
            return LogManager.GetLogger<T>();
        }
    }
}
