/*
 * A stored name and value pair. The name is the text of a SettingsEnum member.
 */
namespace TachoShareLibrary.Repository
{
    public class Setting
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
