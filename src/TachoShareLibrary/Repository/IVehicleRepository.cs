/*
 * A vehicle store that can also find a vehicle by its vin.
 */
namespace TachoShareLibrary.Repository
{
    public interface IVehicleRepository : IRepository<Vehicle>
    {
        Vehicle GetByVin(string vin);
    }
}
