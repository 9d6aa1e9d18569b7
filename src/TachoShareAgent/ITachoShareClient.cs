/*
 * Declares the remote calls the agent makes: listing vehicles and drivers, fetching one vehicle or
 * driver file over an optional date range in a chosen format, and checking for and downloading
 * newer application versions.
 */
using Common.Logging;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.Serialization.JsonNet;
using System;
using System.Net.Http;
using System.Net.Mime;
using System.Threading.Tasks;

using TachoShareAgent.Model;


namespace TachoShareAgent
{
    public interface ITachoShareClient
    {
        Task<VehiclesList> GetVehicles();
        /// <summary>
        /// A null from or to leaves that end of the range open to the implementation.
        /// </summary>
        Task<ExportableTachoFile> GetVehicleFile(String vin, LocalDate? from, LocalDate? to, FileFormat format);
        Task<DriversList> GetDrivers();
        Task<AppVersionRest> GetNextAppVersion(String currentAppVersion);
        Task<ExportableTachoFile> GetDriverFile(string cardNumber, byte countryCode, LocalDate? from, LocalDate? to, FileFormat format);
        Task<InstallerRest> GetVersionInstaller(Int64 versionId);
    }
}
