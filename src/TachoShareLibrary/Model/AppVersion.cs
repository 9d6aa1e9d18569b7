/*
 * A release as the update check returns it. versionId identifies the release, and major, minor and
 * patch make up the shown number.
 */
namespace TachoShareLibrary.Model
{
    public class AppVersion
    {
        public long versionId { get; set; }
        public int major { get; set; }
        public int minor { get; set; }
        public int patch { get; set; }
        public bool updateMandatory { get; set; }

        public AppVersion(long versionId, int major, int minor, int patch, bool updateMandatory)
        {
            this.versionId = versionId;
            this.major = major;
            this.minor = minor;
            this.patch = patch;
            this.updateMandatory = updateMandatory;
        }

        /// <summary>
        /// Joins the three parts with dots. For example, major 2, minor 0, patch 15 gives "2.0.15".
        /// versionId and updateMandatory are left out.
        /// </summary>
        public string VersionNumberToString()
        {
            return major + "." + minor + "." + patch;
        }
    }
}
