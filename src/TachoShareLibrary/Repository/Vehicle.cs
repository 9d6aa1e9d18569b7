using NodaTime;
using NodaTime.Text;

namespace TachoShareLibrary.Repository
{
    /// <summary>
    /// Sync progress of one vehicle: lastActivityDate is the ISO date of the last day stored.
    /// </summary>
    public class Vehicle
    {
        public string vin { get; set; }
        public string lastActivityDate { get; set; }

        public LocalDate PlusOneDay()
        {
            return LocalDatePattern.Iso.Parse(lastActivityDate).Value.PlusDays(1);
        }
    }
}
