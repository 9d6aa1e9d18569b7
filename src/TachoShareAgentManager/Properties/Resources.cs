using System.Drawing;

namespace TachoShareAgentManager.Properties
{
    /// <summary>
    /// Resources embedded in the program (the application icon is a blank placeholder).
    /// </summary>
    internal class Resources
    {
        private static Icon appIcon;

        internal static Icon AppIcon
        {
            get
            {
                if (appIcon == null)
                {
                    using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("TachoShareAgentManager.Properties.AppIcon.ico"))
                    {
                        appIcon = new Icon(stream);
                    }
                }
                return appIcon;
            }
        }
    }
}
