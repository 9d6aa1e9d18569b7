/*
 * Keeps driver cards in the shared store's Drivers list. Each call locks on the store object, the
 * same object its Save locks, so lookups, adds and writes do not interleave.
 */
using TachoShareLibrary.Utils;

namespace TachoShareLibrary.Repository
{
    public class DriverRepository : IDriverRepository
    {
        private readonly TachoShareDbContext context;

        public DriverRepository(TachoShareDbContext context)
        {
            this.context = context;
        }

        public Driver GetByCardNumberAndCountryCode(string cardNumber, byte countryCode)
        {
            lock (context)
            {
                // Number and country code together identify a card. Find gives the first match, or
                // null when there is none.
                return context.Drivers.Find(d => d.cardNumber == cardNumber && d.countryCode == countryCode);
            }
        }

        /// <summary>
        /// Add does not check for an existing card and does not write to disk. Call Save to store
        /// the new card.
        /// </summary>
        public void Add(Driver item)
        {
            lock (context)
            {
                context.Drivers.Add(item);
            }
        }

        public void Save()
        {
            context.Save();
        }

        public void DeleteAll()
        {
            lock (context)
            {
                context.Drivers.Clear();
                context.Save();
            }
        }
    }
}
