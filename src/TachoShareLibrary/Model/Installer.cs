/*
 * Wraps the raw bytes of an installer in one settable property.
 */
namespace TachoShareLibrary.Model
{
    public class Installer
    {
        public byte[] installer { get; set; }

        public Installer(byte[] installer)
        {
            this.installer = installer;
        }
    }
}
