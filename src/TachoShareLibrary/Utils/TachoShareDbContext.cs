using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using TachoShareLibrary.Repository;

namespace TachoShareLibrary.Utils
{
    /// <summary>
    /// The program's store: settings, vehicles and drivers of the whole process in one JSON file
    /// in the user's local application data folder. Save writes the file before it returns.
    /// A previous installation left the same file in the common application data folder.
    /// </summary>
    public class TachoShareDbContext
    {
        private const string FILE_NAME = "TachoShare.json";

        private static TachoShareDbContext instance;
        private static readonly object instanceLock = new object();

        public List<Setting> Settings { get; set; } = new List<Setting>();
        public List<Vehicle> Vehicles { get; set; } = new List<Vehicle>();
        public List<Driver> Drivers { get; set; } = new List<Driver>();

        /// <summary>
        /// The store of this process, read from disk on first use.
        /// </summary>
        public static TachoShareDbContext Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = Load();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Reads the store from this installation's file; an absent file gives an empty store.
        /// </summary>
        public static TachoShareDbContext Load()
        {
            string path = GetDbPath(Environment.SpecialFolder.LocalApplicationData);
            if (!File.Exists(path))
            {
                return new TachoShareDbContext();
            }
            return JsonConvert.DeserializeObject<TachoShareDbContext>(File.ReadAllText(path)) ?? new TachoShareDbContext();
        }

        public void Save()
        {
            lock (this)
            {
                string path = GetDbPath(Environment.SpecialFolder.LocalApplicationData);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }

        public static bool IsInstalled()
        {
            return File.Exists(GetDbPath(Environment.SpecialFolder.LocalApplicationData));
        }

        public static bool WasPreviouslyInstalled()
        {
            return File.Exists(GetDbPath(Environment.SpecialFolder.CommonApplicationData));
        }

        /// <summary>
        /// Takes the previous installation's file as this installation's and reads it anew.
        /// </summary>
        public static void CopyPreviousInstallation()
        {
            string target = GetDbPath(Environment.SpecialFolder.LocalApplicationData);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(GetDbPath(Environment.SpecialFolder.CommonApplicationData), target, true);
            lock (instanceLock)
            {
                instance = null;
            }
        }

        public static void DeletePreviousInstallation()
        {
            File.Delete(GetDbPath(Environment.SpecialFolder.CommonApplicationData));
        }

        private static string GetDbPath(Environment.SpecialFolder folder)
        {
            return Path.Combine(Environment.GetFolderPath(folder), "Norvovik", "TachoShare", FILE_NAME);
        }
    }
}
