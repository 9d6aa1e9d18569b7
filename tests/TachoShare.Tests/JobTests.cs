/*
 * Runs each job end to end. The manager and agent are created as the program creates them, the
 * stub server's data folder is seeded with dated tachograph files, users and versions, and the
 * test then checks three things: the request lines the server recorded, the files written under
 * the downloads folder, and what the settings and repositories keep. Each test counts the recorded
 * requests before it acts, so it compares only the requests it made. The date arithmetic follows
 * the server's rule that a to date is exclusive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using NodaTime;
using TachoShareAgent;
using TachoShareAgentManager;
using TachoShareAgentManager.Agent.Utils;
using TachoShareAgentManager.AppForms;
using TachoShareAgentManager.Localization;
using TachoShareAgentManager.ViewModel;
using TachoShareLibrary;
using TachoShareLibrary.Model;
using TachoShareLibrary.Repository;
using Xunit;
using DateUtils = TachoShareAgent.DateUtils;

namespace TachoShare.Tests
{
    /// <summary>
    /// One test a job, through the manager and the agent as the program creates them, against
    /// the stand-in server.
    /// </summary>
    public class JobTests : ServerTest
    {
        public JobTests(TestFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void LoginStoresAccountAndUserAndWithRememberMeTheTokens()
        {
            // Without remember me, only the account and user names are kept, both encrypted, and
            // no refresh token may be stored.
            StartManager(rememberMe: false);
            Assert.Equal(Account, settings.GetEncryptedSetting(SettingsEnum.PERSISTENT_ACCOUNT_NAME).value);
            Assert.Equal(User, settings.GetEncryptedSetting(SettingsEnum.PERSISTENT_USERNAME).value);
            Assert.Null(settings.GetSetting(SettingsEnum.PERSISTENT_REFRESH_TOKEN));

            // Starting again with remember me must now store both the access token and the refresh
            // token, each one non-empty.
            StartManager(rememberMe: true);
            Assert.NotEmpty(settings.GetEncryptedSetting(SettingsEnum.PERSISTENT_ACCESS_TOKEN).value);
            Assert.NotEmpty(settings.GetEncryptedSetting(SettingsEnum.PERSISTENT_REFRESH_TOKEN).value);
        }

        [Fact]
        public void LoginFailsWithTheCauseThatTheLoginScreenReports()
        {
            var manager = new TachoShareManager();
            manager.Initialise();
            // The stub answers a wrong password with 400 invalid_grant and the description
            // "Invalid user credentials", and the fault's cause must be
            // InvalidUserCredentialsException.
            var refused = Assert.Throws<FaultException<AgentFault>>(() => manager.Login(Account, User, "wrong", false));
            Assert.IsType<InvalidUserCredentialsException>(refused.Detail.GetCause());

            // With the listener closed the connection is refused, which must surface as a
            // WebException or SocketException. The server is started again in finally so it is
            // back for the tests that follow.
            fixture.Server.Stop();
            try
            {
                var unreachable = Assert.Throws<FaultException<AgentFault>>(() => manager.Login(Account, User, Password, false));
                Exception cause = unreachable.Detail.GetCause();
                Assert.True(cause is WebException || cause is SocketException, cause.ToString());
            }
            finally
            {
                fixture.Server.Start();
            }
        }

        [Fact]
        public void VehicleFilesComeInChunksFromTwoYearsBackThenOnlyWhatIsNew()
        {
            // The file 400 days back still lies inside the two-year window, so the first sync must
            // fetch it as well as the one dated last.
            LocalDate last = today.PlusDays(-10);
            AddVehicleFile("VIN1", today.PlusDays(-400));
            AddVehicleFile("VIN1", last);
            SaveSettings();
            var manager = StartManager();

            // Requests recorded before this count belong to earlier steps, so only the file
            // requests made by the sync below are compared.
            int before = fixture.Server.Requests.Count;
            Assert.Empty(Sync(manager).Where(e => e != TachoShareError.None));
            Assert.True(File.Exists(Path.Combine(downloads, "vehicles", Iso(today.PlusDays(-400)) + ".ddd")));
            Assert.True(File.Exists(Path.Combine(downloads, "vehicles", Iso(last) + ".ddd")));
            var expected = new List<string>();
            // The expected requests step in 90-day chunks from TWO_YEARS_AGO_DATE. The server
            // treats each to date as exclusive, so the final chunk ends at last plus one day to
            // include the file dated last; for example, a chunk starting 30 days before last gets
            // to = last + 1 rather than from + 90.
            for (LocalDate from = DateUtils.TWO_YEARS_AGO_DATE; from <= last; from = from.PlusDays(90))
            {
                LocalDate to = from.PlusDays(90) < last.PlusDays(1) ? from.PlusDays(90) : last.PlusDays(1);
                expected.Add("/vehicles/VIN1/files?activityDate-from=" + Iso(from) + "&activityDate-to=" + Iso(to) + "&format=DDD");
            }
            // Substring(4) drops the leading "GET " of each recorded line so the lines match the
            // expected paths.
            Assert.Equal(expected, FileRequests(before, "/vehicles/VIN1/files").Select(r => r.Substring(4)));
            // The server lists VIN1 with the date of its newest file, so the repository must hold
            // last as lastActivityDate.
            Assert.Equal(Iso(last), factory.GetVehicleRepository().GetByVin("VIN1").lastActivityDate);
            // The status screen reads the date of the last sync this way.
            Assert.True(NodaTime.Text.LocalDateTimePattern.ExtendedIso.Parse(settings.GetSetting(SettingsEnum.LAST_ATTEMPTED_SYNCHRONIZATION_DATE).value).Success);

            // After a new file five days back is added, the second sync asks only for the days
            // after last: from last + 1 to today - 4, one day past the new file, because the to
            // date is exclusive.
            AddVehicleFile("VIN1", today.PlusDays(-5));
            before = fixture.Server.Requests.Count;
            Sync(manager);
            Assert.Equal(new[] { "GET /vehicles/VIN1/files?activityDate-from=" + Iso(last.PlusDays(1)) + "&activityDate-to=" + Iso(today.PlusDays(-4)) + "&format=DDD" },
                FileRequests(before, "/vehicles/VIN1/files"));
        }

        [Fact]
        public void DriverFilesLandInTheDriversFolderUnzipped()
        {
            // The stub lists the folder 0x0D as countryCode 0x0D and finds the card only when the
            // file request carries that same code.
            AddDriverFile("0x0D", "CARD1", today.PlusDays(-20));
            AddDriverFile("0x0D", "CARD1", today.PlusDays(-15));
            // File type V1C1 must give format C1 on the driver endpoint. With two files in range
            // the stub answers with a zip, and unzipDriverFiles must spread it into the drivers
            // folder as separate .ddd files.
            SaveSettings(fileType: "V1C1", unzipDriverFiles: true);
            var manager = StartManager();

            int before = fixture.Server.Requests.Count;
            Sync(manager);
            Assert.True(File.Exists(Path.Combine(downloads, "drivers", Iso(today.PlusDays(-20)) + ".ddd")));
            Assert.True(File.Exists(Path.Combine(downloads, "drivers", Iso(today.PlusDays(-15)) + ".ddd")));
            Assert.Contains(FileRequests(before, "/drivers/CARD1/files"), r => r.Contains("countryCode=0x0D") && r.EndsWith("&format=C1"));
            // The driver is looked up by the numeric country code 0x0D and must hold the date of
            // the newer of its two files.
            Assert.Equal(Iso(today.PlusDays(-15)), factory.GetDriverRepository().GetByCardNumberAndCountryCode("CARD1", 0x0D).lastDownloadDate);
        }

        [Fact]
        public void AMixedGenerationRangeIsSplitAtTheChangeDate()
        {
            // The stub answers 409 to any range whose from is before the change date and whose to
            // is after it. The agent must therefore split the range there: one request ending at
            // the change date, which still keeps the file 30 days back because the end is
            // exclusive, and one request starting at it.
            LocalDate change = today.PlusDays(-20);
            AddVehicleFile("VIN2", today.PlusDays(-30));
            AddVehicleFile("VIN2", today.PlusDays(-12));
            WriteServerFile(Path.Combine("vehicles", "VIN2"), "generation-change.txt", Iso(change));
            SaveSettings(oneFolder: true);
            var manager = StartManager();

            int before = fixture.Server.Requests.Count;
            Sync(manager);
            var requests = FileRequests(before, "/vehicles/VIN2/files");
            Assert.Contains(requests, r => r.Contains("&activityDate-to=" + Iso(change) + "&"));
            Assert.Contains(requests, r => r.Contains("activityDate-from=" + Iso(change) + "&"));
            // With oneFolder, both files land in the shared files folder.
            Assert.True(File.Exists(Path.Combine(downloads, "files", Iso(today.PlusDays(-30)) + ".ddd")));
            Assert.True(File.Exists(Path.Combine(downloads, "files", Iso(today.PlusDays(-12)) + ".ddd")));
        }

        [Fact]
        public void AnExpiredTokenIsRefreshedAndARefusedRefreshIsACredentialsError()
        {
            AddVehicleFile("VIN3", today.PlusDays(-3));
            SaveSettings();
            var manager = StartManager();

            // "expired" is not among the stub's access tokens, so the first service call gets 401.
            // The stored refresh token is still known to the stub, so a refresh must recover the
            // call and the file must arrive.
            settings.SetEncryptedValue(SettingsEnum.PERSISTENT_ACCESS_TOKEN, "expired");
            Assert.DoesNotContain(TachoShareError.CredentialsError, Sync(manager));
            Assert.True(File.Exists(Path.Combine(downloads, "vehicles", Iso(today.PlusDays(-3)) + ".ddd")));

            settings.SetEncryptedValue(SettingsEnum.PERSISTENT_ACCESS_TOKEN, "expired");
            // Now the refresh token is unknown to the stub too, which answers invalid_grant, and
            // the sync must report CredentialsError.
            settings.SetEncryptedValue(SettingsEnum.PERSISTENT_REFRESH_TOKEN, "revoked");
            Assert.Contains(TachoShareError.CredentialsError, Sync(manager));
        }

        [Fact]
        public void AFileTypeThatDoesNotParseOrAnUnstoredOptionIsASettingsErrorAndNoSyncStarts()
        {
            // Only these two options are written, directly and without SaveSettings, before the
            // manager starts.
            settings.SetValue(SettingsEnum.shared_folder, downloads);
            settings.SetValue(SettingsEnum.file_type, "DDD");
            var manager = StartManager();
            var errors = new List<TachoShareError>();
            // OnError is raised off the test thread, so the list is locked on both sides; each
            // wait polls for up to 30 seconds.
            manager.OnError += () => { lock (errors) errors.Add(manager.Error); };

            int before = fixture.Server.Requests.Count;
            manager.StartSync();
            Assert.True(SpinWait.SpinUntil(() => { lock (errors) return errors.Contains(TachoShareError.SettingsError); }, 30000));

            // Next, a full set of settings is saved with file type ZIP, and that start must also
            // end in a SettingsError.
            SaveSettings(fileType: "ZIP");
            lock (errors) errors.Clear();
            manager.StartSync();
            Assert.True(SpinWait.SpinUntil(() => { lock (errors) return errors.Contains(TachoShareError.SettingsError); }, 30000));
            // Neither start may reach the vehicle endpoints, and the file type that failed must be
            // gone from the settings.
            Assert.Empty(FileRequests(before, "/vehicles"));
            Assert.Null(settings.GetSetting(SettingsEnum.file_type));
        }

        [Fact]
        public void TheNextVersionIsOfferedAndOnceSkippedNotUntilItsRemindDateAndItsInstallerDownloads()
        {
            // The data offers one version, 1.2.0 with id 5, and its installer file holds a known
            // text.
            File.WriteAllText(Path.Combine(serverData, "versions.json"),
                "[{\"versionId\": 5, \"major\": 1, \"minor\": 2, \"patch\": 0, \"updateMandatory\": false, \"installer\": \"setup.exe\"}]");
            File.WriteAllText(Path.Combine(serverData, "setup.exe"), "installer 1.2.0");
            var manager = StartManager();

            // The user skips the update in the dialog.
            Task.Run(() =>
            {
                UpdateForm form = null;
                SpinWait.SpinUntil(() => (form = System.Windows.Forms.Application.OpenForms.OfType<UpdateForm>().FirstOrDefault()) != null && form.IsHandleCreated && form.Visible, 30000);
                form.BeginInvoke(new Action(() => form.DialogResult = System.Windows.Forms.DialogResult.Cancel));
            });
            SynchronizationContext testContext = SynchronizationContext.Current;
            manager.CheckForUpdates(false);
            // The dialog left WinForms' context on this thread, which the agent's waits must not use.
            SynchronizationContext.SetSynchronizationContext(testContext);
            // Cancelling the dialog must record 1.2.0 as the ignored version.
            Assert.Equal("1.2.0", settings.GetSetting(SettingsEnum.autoupdateLastVersionIgnored).value);

            var agent = new TachoShareAgent.TachoShareAgent(new TachoShareManager.AgentStatusCallback(manager), new TestLogFactory());
            // While 1.2.0 is ignored, a check from 1.0.0 without the flag gives null and a check
            // with it gives 1.2.0. From 1.2.0 itself the stub answers 204, since nothing newer
            // exists.
            Assert.Null(agent.GetNextAppVersion("1.0.0", false));
            Assert.Equal("1.2.0", agent.GetNextAppVersion("1.0.0", true).VersionNumberToString());
            Assert.Null(agent.GetNextAppVersion("1.2.0", true));

            // A clock eight days behind writes the ignore-until date as if the skip had happened
            // eight days ago. The test expects that date to be already past, so the version is
            // offered again.
            new AppVersionUpdateUtils(LogManager.GetLogger<JobTests>(), new EightDaysAgoClock()).SetIgnoreUpdateUntilDateSetting();
            Assert.NotNull(agent.GetNextAppVersion("1.0.0", false));
            // The stub finds the installer by versionId 5 and must return the bytes of setup.exe
            // unchanged.
            Assert.Equal("installer 1.2.0", System.Text.Encoding.ASCII.GetString(agent.StartInstallerDownload(5)));
        }

        [Fact]
        public void LogoutStopsTheRunningSyncWithNoNextOneAndRevokesTheRefreshTokenAtTheServer()
        {
            // A file at TWO_YEARS_AGO_DATE makes VIN5 span many 90-day chunks, so the sync is
            // still on vehicle files when it is stopped and must not have asked for drivers.
            AddVehicleFile("VIN5", DateUtils.TWO_YEARS_AGO_DATE);
            AddVehicleFile("VIN5", today.PlusDays(-1));
            AddDriverFile("0x0D", "CARD5", today.PlusDays(-1));
            SaveSettings();
            var manager = StartManager();
            // The refresh token is read now, before logout, so it can be replayed against the
            // server afterwards.
            string refreshToken = settings.GetEncryptedSetting(SettingsEnum.PERSISTENT_REFRESH_TOKEN).value;

            int before = fixture.Server.Requests.Count;
            manager.StartSync();
            Assert.True(SpinWait.SpinUntil(() => FileRequests(before, "/vehicles/VIN5/files").Count > 0, 30000));
            manager.StopSync();
            // The agent's timer of the hourly sync.
            object agent = typeof(TachoShareManager).GetField("agent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            var syncTimer = (System.Timers.Timer)agent.GetType().GetField("syncTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(agent);
            Assert.Empty(FileRequests(before, "/drivers"));
            Assert.False(syncTimer.Enabled, "a stopped sync scheduled the next one");

            manager.RevokeRefreshToken();
            using (var client = new HttpClient())
            {
                // The refresh grant is polled for up to 10 seconds, so a revoke that reaches the
                // stub after RevokeRefreshToken returns still passes. The stub removes the token
                // on logout and then answers 400.
                Assert.True(SpinWait.SpinUntil(() => client.PostAsync(ConnectionSettings.GetTokenUri(), new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken }
                })).Result.StatusCode == HttpStatusCode.BadRequest, 10000));
            }
        }

        [Fact]
        public void ResetForgetsSyncProgressAndUserSettings()
        {
            AddVehicleFile("VIN4", today.PlusDays(-3));
            SaveSettings();
            var manager = StartManager();
            Sync(manager);

            // What ViewManager.ResetApp does before it logs out.
            manager.StopSync();
            ((IRepository<Vehicle>)factory.GetVehicleRepository()).DeleteAll();
            ((IRepository<Driver>)factory.GetDriverRepository()).DeleteAll();
            // ResetUserSettings must leave the settings unsaved, and with the repositories emptied
            // VIN4's sync progress is gone.
            var settingsViewModel = new SettingsViewModel(settings);
            settingsViewModel.ResetUserSettings();
            Assert.False(settingsViewModel.CheckSettingsSaved());
            Assert.Null(factory.GetVehicleRepository().GetByVin("VIN4"));

            // After the settings are saved again, the first file request for VIN4 must restart at
            // TWO_YEARS_AGO_DATE rather than after the file already fetched.
            SaveSettings();
            int before = fixture.Server.Requests.Count;
            Sync(manager);
            Assert.StartsWith("GET /vehicles/VIN4/files?activityDate-from=" + Iso(DateUtils.TWO_YEARS_AGO_DATE) + "&", FileRequests(before, "/vehicles/VIN4/files")[0]);
        }

        [Fact]
        public void EachLanguageOfTheLoginScreenHasItsOwnTextsAndTerms()
        {
            // Both resource sets behind the login screen are checked for every language in the
            // list below.
            var managers = new[] { Strings.ResourceManager, TachoShareAgentManager.Resources.RichTextResources.ResourceManager };
            CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
            CultureInfo stringsCulture = Strings.Culture;
            string english = Strings.login_button;
            try
            {
                foreach (string code in new[] { "es-ES", "pt-PT", "fr-FR", "de-DE", "da-DK", "nl-NL", "sv-SE", "it-IT", "pl-PL", "cs-CZ" })
                {
                    // As ViewManager.SetCulture does.
                    var culture = new CultureInfo(code);
                    Thread.CurrentThread.CurrentUICulture = culture;
                    Strings.Culture = culture;
                    foreach (ResourceManager resources in managers)
                    {
                        // tryParents is false, so a culture counts only when it has its own
                        // resource set; a fallback to the neutral resources gives null here.
                        ResourceSet own = resources.GetResourceSet(culture, true, false);
                        Assert.True(own != null, code + " has no " + resources.BaseName);
                        // Every key of the invariant set must be translated and keep the same
                        // placeholders, so a format call never misses an argument.
                        foreach (DictionaryEntry entry in resources.GetResourceSet(CultureInfo.InvariantCulture, true, false))
                        {
                            string text = own.GetString((string)entry.Key);
                            Assert.True(text != null, code + " has no " + entry.Key);
                            Assert.Equal(Placeholders((string)entry.Value), Placeholders(text));
                        }
                    }
                    // The login button must differ from the English text read before the loop; if
                    // it does not, the culture switch had no effect.
                    Assert.NotEqual(english, Strings.login_button);
                }
            }
            finally
            {
                // The thread's culture and Strings' culture are put back so later tests run in the
                // original language.
                Thread.CurrentThread.CurrentUICulture = uiCulture;
                Strings.Culture = stringsCulture;
            }
        }

        private static IEnumerable<string> Placeholders(string text)
        {
            // Placeholders are sorted, so a translation may reorder {0} and {1}. Dropping one,
            // adding one, or repeating one a different number of times still fails the comparison.
            return Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(p => p);
        }

        /// <summary>
        /// Reports the system time minus eight days, so dates derived from it land eight days in
        /// the past.
        /// </summary>
        private class EightDaysAgoClock : IClock
        {
            public Instant GetCurrentInstant()
            {
                return SystemClock.Instance.GetCurrentInstant() - Duration.FromDays(8);
            }
        }
    }
}
