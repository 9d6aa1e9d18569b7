/*
 * Hands out one repository each for settings, vehicles and drivers.
 */
namespace TachoShareLibrary.Repository
{
    public interface IRepositoriesFactory
    {
        ISettingRepository GetSettingRepository();
        IVehicleRepository GetVehicleRepository();
        IDriverRepository GetDriverRepository();
    }
}
