namespace TachoShareLibrary.Repository
{
    public interface ISettingRepository
    {
        Setting GetSetting(SettingsEnum setting);

        /// <summary>
        /// The setting with its value decrypted, or null when it is not stored.
        /// </summary>
        Setting GetEncryptedSetting(SettingsEnum setting);
        void SetValue(SettingsEnum setting, string value);
        void SetEncryptedValue(SettingsEnum setting, string value);
        void Delete(Setting setting);
        bool ExistSetting(SettingsEnum setting);
    }
}
