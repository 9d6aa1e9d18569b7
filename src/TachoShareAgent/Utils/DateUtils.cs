/*
 * Date helpers for the sync. The cutoff date used for first downloads is fixed once per process.
 * Requested ranges are clamped to at most 90 days, dates are formatted as ISO strings, and the
 * current local time is read from an injected clock.
 */
using NodaTime;
using NodaTime.Extensions;
using NodaTime.Text;
using System;
using System.Linq;

namespace TachoShareAgent.Utils
{
    public class DateUtils
    {
        /// <summary>
        /// Public and writable. The static constructor sets it once, and it keeps that value for
        /// the life of the process.
        /// </summary>
        public static LocalDate TWO_YEARS_AGO_DATE;

        const Int32 MAX_PERIOD = 90;

        private readonly IClock clock;

        public DateUtils(IClock clock)
        {
            this.clock = clock;
        }

        static DateUtils()
        {
            var currentDate = SystemClock.Instance.InTzdbSystemDefaultZone().GetCurrentLocalDateTime().Date;
            // Today in the system default zone, minus two years and one day.
            TWO_YEARS_AGO_DATE = currentDate.PlusYears(-2).PlusDays(-1);
        }

        /// <summary>
        /// A null from returns to unchanged. Otherwise, a to more than 90 days after from becomes
        /// from plus 90. For example, offsets +0 and +100 give +90, while +0 and +90 give +90
        /// unchanged.
        /// </summary>
        public static LocalDate GetValidDateRange(LocalDate? from, LocalDate to)
        {
            if (from == null)
            {
                return to;
            }

            var fromDate = new LocalDate(from.Value.Year, from.Value.Month, from.Value.Day);
            var diff = Period.Between(fromDate, to, PeriodUnits.Days);

            if (diff.Days > MAX_PERIOD)
            {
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

        public String GetCurrentLocalTimeInGeneralIsoFormat()
        {
            return LocalDateTimePattern.GeneralIso.Format(GetCurrentLocalTime());
        }

        /// <summary>
        /// Uses the injected clock and the system default zone from the BCL provider.
        /// </summary>
        public NodaTime.LocalDateTime GetCurrentLocalTime()
        {
            return clock.GetCurrentInstant().InZone(DateTimeZoneProviders.Bcl.GetSystemDefault()).LocalDateTime;
        }
    }
}
