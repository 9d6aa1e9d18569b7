/*
 * Reads and writes the shared store's Settings list. The lookup key is the text of each
 * SettingsEnum member. SetValue and Delete write the whole store to disk on every change. The
 * encrypted pair wraps SetValue and GetSetting in DPAPI under the current user's key and Base64,
 * so only the same Windows user can read those values back.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TachoShareLibrary.Utils;

namespace TachoShareLibrary.Repository
{
    /// <summary>
    /// Settings by name; encrypted values are protected for the current user (DPAPI) and kept as
    /// Base64.
    /// </summary>
    public class SettingRepository : ISettingRepository
    {
        private readonly TachoShareDbContext context;

        public SettingRepository(TachoShareDbContext context)
        {
            this.context = context;
        }

        public Setting GetSetting(SettingsEnum setting)
        {
            lock (context)
            {
                // Find gives the first entry with this name, or null when there is none.
                return context.Settings.Find(s => s.name == setting.ToString());
            }
        }

        public Setting GetEncryptedSetting(SettingsEnum setting)
        {
            Setting stored = GetSetting(setting);
            if (stored == null)
            {
                return null;
            }
            // The stored value must be Base64 text written by SetEncryptedValue. Plain text fails
            // in FromBase64String, and data protected by another user fails in Unprotect.
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored.value), null, DataProtectionScope.CurrentUser);
            // Returns a new Setting, so the stored entry keeps its ciphertext, and changes made to
            // the result are never saved.
            return new Setting { name = stored.name, value = Encoding.UTF8.GetString(plain) };
        }

        public void SetValue(SettingsEnum setting, string value)
        {
            lock (context)
            {
                // GetSetting takes the same lock again, which C# allows on the same thread. Doing
                // the lookup and the add under one lock keeps concurrent calls from adding the
                // same name twice.
                Setting stored = GetSetting(setting);
                if (stored == null)
                {
                    stored = new Setting { name = setting.ToString() };
                    context.Settings.Add(stored);
                }
                stored.value = value;
                // Writes the whole store, including vehicles and drivers, for each value set.
                context.Save();
            }
        }

        public void SetEncryptedValue(SettingsEnum setting, string value)
        {
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            // For example, "abc" becomes its UTF-8 bytes, then protected bytes, then Base64 text,
            // and SetValue stores that text like any other value.
            SetValue(setting, Convert.ToBase64String(cipher));
        }

        public void Delete(Setting setting)
        {
            lock (context)
            {
                // Matches by name only, so any Setting with the right name works. Every entry with
                // that name is removed.
                context.Settings.RemoveAll(s => s.name == setting.name);
                context.Save();
            }
        }

        public bool ExistSetting(SettingsEnum setting)
        {
            return GetSetting(setting) != null;
        }
    }
}
