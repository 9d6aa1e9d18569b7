/*
 * Requests files for each remote vehicle: it fetches the vehicle list, compares each vehicle's
 * last activity day with the locally stored one, and requests files in date windows until the
 * stored day catches up. A vehicle's repository row is created only after its first successful
 * request, and its stored day advances after each successful one. Cancellation is checked between
 * vehicles, never inside a vehicle's window loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using NodaTime;
using NodaTime.Text;
using TachoShareAgent;
using TachoShareAgent.Model;
using TachoShareAgent.Service;
using TachoShareAgent.Utils;
using TachoShareLibrary;
using TachoShareLibrary.Model;
using TachoShareLibrary.Repository;

namespace TachoShareAgent
{
    public class VehicleService
    {
        private TachoShareLibrary.Repository.IVehicleRepository vehicleRepository;
        private IFileService fileService;
        private ITachoShareClient tachoShareClient;

        public VehicleService(ITachoShareClient client, IVehicleRepository vehicleRepo, IFileService fservice)
        {
            vehicleRepository = vehicleRepo;
            fileService = fservice;
            tachoShareClient = client;
        }

        /// <summary>
        /// A missing vehicle list or items collection ends the sync quietly through the filtered
        /// catch below; any other NullReferenceException still propagates.
        /// </summary>
        public async Task GetVehiclesData(CancellationTokenSource cancelToken)
        {
            VehiclesList vehiclesList = null;
            try
            {
                vehiclesList = await tachoShareClient.GetVehicles();
                var restVehicles = vehiclesList.items;


                foreach (VehicleRest restVehicle in restVehicles)
                {
                    if (restVehicle.lastActivityDate != null)
                    {
                        Vehicle vehicle = vehicleRepository.GetByVin(restVehicle.vin);
                        bool newVehicle = vehicle == null;

                        // An empty stored day is set to one day before the two-year start, so the
                        // vehicle counts as synced up to just before that window.
                        if (!newVehicle && string.IsNullOrEmpty(vehicle.lastActivityDate))
                        {
                            vehicle.lastActivityDate = DateUtils.DateToIsoString(DateUtils.TWO_YEARS_AGO_DATE.PlusDays(-1));
                        }

                        bool upToDate = !newVehicle && !IsUpdateNeeded(restVehicle, vehicle);

                        if (!upToDate)
                        {
                            // toDate is an exclusive end: if last activity is day D, the first
                            // window ends at D+1, and a successful request stores D as the synced
                            // day.
                            LocalDate toDate = restVehicle.lastActivityDate.Value.PlusDays(1);
                            LocalDate fromDate = newVehicle ? DateUtils.TWO_YEARS_AGO_DATE : vehicle.PlusOneDay();

                            while (!upToDate)
                            {
                                toDate = DateUtils.GetValidDateRange(fromDate, toDate);
                                bool requestedFile;
                                
                                try
                                {
                                    requestedFile = await fileService.RequestFile(restVehicle.vin, fromDate, toDate);
                                }
                                catch (TachoShareLibrary.MixedGenerationException mge)
                                {
                                    if (await fileService.RequestFile(restVehicle.vin, fromDate, mge.tachographGenerationChangeDate))
                                    {
                                        requestedFile = await fileService.RequestFile(restVehicle.vin, mge.tachographGenerationChangeDate, toDate);
                                    }
                                    else
                                    {
                                        requestedFile = false;
                                    }
                                }

                                if (requestedFile)
                                {
                                    if (newVehicle)
                                    {
                                        vehicle = new Vehicle { vin = restVehicle.vin };
                                        vehicleRepository.Add(vehicle);
                                        newVehicle = false;
                                    }

                                    // Written only after a successful request, so a failed window
                                    // leaves the saved day unchanged.
                                    vehicle.lastActivityDate = DateUtils.DateToIsoString(toDate.PlusDays(-1));
                                    vehicleRepository.Save();
                                }

                                // Once the window end passes the remote day D, D is covered and
                                // this vehicle is done; otherwise the next window starts one
                                // maximum period later.
                                if (toDate > restVehicle.lastActivityDate.Value)
                                {
                                    upToDate = true;
                                    break;
                                }

                                fromDate = DateUtils.AddMaxPeriodToDate(fromDate);
                                toDate = DateUtils.GetValidDateRange(fromDate, restVehicle.lastActivityDate.Value.PlusDays(1));
                            }

                            if (cancelToken != null && cancelToken.IsCancellationRequested)
                                break;
                        }
                    }
                }
            }
            catch (NullReferenceException) when (vehiclesList?.items == null)
            {
                //no vehicles - skip sync
            }
        }

        /// <summary>
        /// True only when the remote day is strictly later than the stored ISO date; stored text
        /// that is not ISO makes the parse result's Value throw.
        /// </summary>
        private bool IsUpdateNeeded(VehicleRest rest, Vehicle dbVehicle)
        {
            return rest.lastActivityDate == null ? false :
                rest.lastActivityDate.Value.CompareTo(LocalDatePattern.Iso.Parse(dbVehicle.lastActivityDate).Value) > 0;
        }
    }
}
