/*
 * Declares fetching and saving one vehicle or driver file for a date range.
 */
using System.Net.Http;
using System.Threading.Tasks;
using NodaTime;

namespace TachoShareAgent.Service
{
	public interface IFileService
	{
		Task<bool> RequestFile(string vin, LocalDate? from, LocalDate to);
		Task<bool> RequestFile(string cardNumber, byte countryCode, LocalDate? from, LocalDate to);
	}
}
