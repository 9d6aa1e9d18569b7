/*
 * A driver store that can also find a card by number and country.
 */
namespace TachoShareLibrary.Repository
{
    public interface IDriverRepository : IRepository<Driver>
    {
        Driver GetByCardNumberAndCountryCode(string cardNumber, byte countryCode);
    }
}
