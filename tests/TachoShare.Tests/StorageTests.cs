/*
 * Checks the program's store on disk. Values written through one repository factory can be read
 * through another, and also from a context reloaded from the file. An encrypted value does not
 * appear in plain text in that file. A store left in the machine-wide data folder is copied into
 * the user's folder and then removed.
 */
using System;
using System.IO;
using TachoShareLibrary.Repository;
using TachoShareLibrary.Utils;
using Xunit;

namespace TachoShare.Tests
{
    public class StorageTests : ServerTest
    {
        /// <summary>
        /// This is computed per test instance, after the collection fixture has redirected the
        /// local application data folder, so it names the store file of this test run.
        /// </summary>
        private readonly string LocalFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvovik", "TachoShare", "TachoShare.json");

        public StorageTests(TestFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void WhatOneFactoryWritesAnotherReadsAfterARestartTooAndEncryptedValuesAreNotPlain()
        {
            settings.SetValue(SettingsEnum.LANGUAGE_CODE, "es-ES");
            // A fresh factory is used here instead of the shared one, so the reads below go
            // through different repository instances from the ones that wrote.
            new RepositoriesFactory().GetSettingRepository().SetEncryptedValue(SettingsEnum.PERSISTENT_USERNAME, "hidden-user");
            IVehicleRepository vehicles = factory.GetVehicleRepository();
            vehicles.Add(new Vehicle { vin = "VIN9", lastActivityDate = "2026-01-31" });
            vehicles.Save();

            Assert.Equal("es-ES", new RepositoriesFactory().GetSettingRepository().GetSetting(SettingsEnum.LANGUAGE_CODE).value);
            // Load builds a new context from the store file, as at a restart. The asserts after it
            // read only from this reloaded context.
            TachoShareDbContext restarted = TachoShareDbContext.Load();
            Assert.Equal("es-ES", new SettingRepository(restarted).GetSetting(SettingsEnum.LANGUAGE_CODE).value);
            Assert.Equal("hidden-user", new SettingRepository(restarted).GetEncryptedSetting(SettingsEnum.PERSISTENT_USERNAME).value);
            // The vehicle's last activity date is the last day of a month, so adding one day must
            // roll over into the first day of the next month.
            Assert.Equal("2026-02-01", new VehicleRepository(restarted).GetByVin("VIN9").PlusOneDay().ToString("yyyy-MM-dd", null));
            // Reads the raw file to check that the encrypted setting was not written as plain
            // text.
            Assert.DoesNotContain("hidden-user", File.ReadAllText(LocalFile));
        }

        [Fact]
        public void APreviousInstallationIsCopiedAndDeleted()
        {
            string previous = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norvovik", "TachoShare", "TachoShare.json");
            Directory.CreateDirectory(Path.GetDirectoryName(previous));
            File.WriteAllText(previous, "{\"Settings\": [{\"name\": \"LANGUAGE_CODE\", \"value\": \"da-DK\"}]}");
            // With the user's store removed, only the previous installation is present, which the
            // two asserts confirm before the copy.
            File.Delete(LocalFile);
            Assert.False(TachoShareDbContext.IsInstalled());
            Assert.True(TachoShareDbContext.WasPreviouslyInstalled());

            TachoShareDbContext.CopyPreviousInstallation();
            TachoShareDbContext.DeletePreviousInstallation();
            Assert.Equal("da-DK", new RepositoriesFactory().GetSettingRepository().GetSetting(SettingsEnum.LANGUAGE_CODE).value);
            Assert.True(TachoShareDbContext.IsInstalled());
            Assert.False(TachoShareDbContext.WasPreviouslyInstalled());
        }
    }
}
