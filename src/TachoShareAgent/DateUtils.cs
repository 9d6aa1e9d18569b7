/*
 * Works out date limits with NodaTime: a cutoff fixed once at type initialization, plus helpers
 * that cap a date range at 90 days and format ISO dates.
 */
using NodaTime;
using NodaTime.Text;
using NodaTime.Extensions;

namespace TachoShareAgent
{
    public class DateUtils
    {
        public static LocalDate TWO_YEARS_AGO_DATE;

        private const int MAX_PERIOD = 90;

        static DateUtils()
        {
            var now = SystemClock.Instance.InTzdbSystemDefaultZone().GetCurrentLocalDateTime();
            // The day before two years ago, fixed for the process's whole lifetime.
            TWO_YEARS_AGO_DATE = now.Date.PlusYears(-2).PlusDays(-1);
        }

        public static LocalDate GetValidDateRange(LocalDate? from, LocalDate to)
        {
            if (from == null) {
                return to;
            }
            
            var fromDate = new LocalDate(from.Value.Year, from.Value.Month, from.Value.Day);
            var period = Period.Between(fromDate, to, PeriodUnits.Days);

            // Example: 1 Jan to 1 May spans 120 days, so 1 Apr is returned; a null start or a
            // shorter range returns to.
            if (period.Days > MAX_PERIOD) {
                return fromDate.PlusDays(MAX_PERIOD);
            }

            return to;
        }

        public static LocalDate AddMaxPeriodToDate(LocalDate from)
        {
            return from.PlusDays(MAX_PERIOD);
        }

        public static string DateToIsoString(LocalDate date)
        {
            return LocalDatePattern.Iso.Format(date);
        }
    }
}
