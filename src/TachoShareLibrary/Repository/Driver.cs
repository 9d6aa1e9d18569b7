using NodaTime;
using NodaTime.Text;

namespace TachoShareLibrary.Repository
{
    /// <summary>
    /// Sync progress of one driver card: lastDownloadDate is the ISO date of the last day stored.
    /// </summary>
    public class Driver
    {
        public string cardNumber { get; set; }
        public byte countryCode { get; set; }
        public string lastDownloadDate { get; set; }

        public LocalDate PlusOneDay()
        {
            return LocalDatePattern.Iso.Parse(lastDownloadDate).Value.PlusDays(1);
        }
    }
}
