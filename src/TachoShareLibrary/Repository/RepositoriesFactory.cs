using TachoShareLibrary.Utils;

namespace TachoShareLibrary.Repository
{
    /// <summary>
    /// Every factory hands out repositories over the one store of the process.
    /// </summary>
    public class RepositoriesFactory : IRepositoriesFactory
    {
        public ISettingRepository GetSettingRepository()
        {
            return new SettingRepository(TachoShareDbContext.Instance);
        }

        public IVehicleRepository GetVehicleRepository()
        {
            return new VehicleRepository(TachoShareDbContext.Instance);
        }

        public IDriverRepository GetDriverRepository()
        {
            return new DriverRepository(TachoShareDbContext.Instance);
        }
    }
}
