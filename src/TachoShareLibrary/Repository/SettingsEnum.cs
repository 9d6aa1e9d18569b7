/*
 * SettingRepository stores each setting under its member's ToString text. Renaming a member or
 * changing its casing leaves any value saved under the old name unreachable.
 */
namespace TachoShareLibrary.Repository
{
    /// <summary>
    /// The name under which each setting is stored.
    /// </summary>
    public enum SettingsEnum
    {
        shared_folder,
        file_type,
        unzip_driver_files,
        vehicles_and_drivers_in_the_same_folder,
        PERSISTENT_ACCOUNT_NAME,
        PERSISTENT_USERNAME,
        PERSISTENT_REMEMBER_ME,
        PERSISTENT_ACCESS_TOKEN,
        PERSISTENT_REFRESH_TOKEN,
        LAST_ATTEMPTED_SYNCHRONIZATION_DATE,
        LANGUAGE_CODE,
        DEVELOPMENT_SWITCH,
        autoupdateLastVersionIgnored,
        autoupdateIgnoreUpdateUntilDate,
        url,
        password,
        browser_version,
        volume,
        tachoshare_password,
        first_access
    }
}
