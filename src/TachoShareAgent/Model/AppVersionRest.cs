/*
 * JSON shape of an application version offered by the server, with a helper that formats a version
 * number.
 */
using System;

namespace TachoShareAgent.Model
{
	public class AppVersionRest
	{
        public long versionId { get; set; }
        public Int32 major { get; set; }
        public Int32 minor { get; set; }
        public Int32 patch { get; set; }
        public Boolean updateMandatory { get; set; }

        /// <summary>
        /// Joins the parts with dots, for example 1, 2 and 3 give "1.2.3".
        /// </summary>
        public static string appVersionToString(Int32 major, Int32 minor, Int32 patch)
        {
            return major.ToString() + "." + minor.ToString() + "." + patch.ToString();
        }
	}
}
