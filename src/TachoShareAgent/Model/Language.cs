namespace TachoShareAgent.Model
{
    /// <summary>
    /// A language of the interface: icon names the flag's DrawingImage resource.
    /// </summary>
    public class Language
    {
        public string name { get; set; }
        public string displayName { get; set; }
        public string code { get; set; }
        public string icon { get; set; }
    }
}
