/*
 * JSON shape holding an installer's bytes.
 */
namespace TachoShareAgent.Model
{
	public class InstallerRest
	{
        public byte[] installer { get; set; }  
	}
}
