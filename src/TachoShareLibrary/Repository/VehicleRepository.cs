/*
 * Keeps vehicles in the shared store's Vehicles list. Each call locks on the store object, the
 * same object its Save locks, so lookups, adds and writes do not interleave.
 */
using TachoShareLibrary.Utils;

namespace TachoShareLibrary.Repository
{
    public class VehicleRepository : IVehicleRepository
    {
        private readonly TachoShareDbContext context;

        public VehicleRepository(TachoShareDbContext context)
        {
            this.context = context;
        }

        public Vehicle GetByVin(string vin)
        {
            lock (context)
            {
                // Gives the first vehicle with this vin, or null when there is none.
                return context.Vehicles.Find(v => v.vin == vin);
            }
        }

        /// <summary>
        /// Add does not write to disk or check for an existing vin. Call Save afterwards.
        /// </summary>
        public void Add(Vehicle item)
        {
            lock (context)
            {
                context.Vehicles.Add(item);
            }
        }

        public void Save()
        {
            context.Save();
        }

        /// <summary>
        /// Clears and writes the file under one lock, so no add slips in between.
        /// </summary>
        public void DeleteAll()
        {
            lock (context)
            {
                context.Vehicles.Clear();
                context.Save();
            }
        }
    }
}
