/*
 * Brings locally stored driver records up to date with the server's driver list. For each driver
 * the server reports with a last download date, it compares that date with the locally stored one.
 * It then requests the missing range through IFileService in windows of at most 90 days. After
 * each successful window, the local record is created if needed and its stored date is moved
 * forward and saved, so progress survives an interruption.
 */
using System;
using System.Threading.Tasks;
using TachoShareAgent.Model;
using TachoShareAgent.Utils;
using TachoShareLibrary.Repository;
using Common.Logging;
using System.Threading;
using NodaTime;
using NodaTime.Text;

namespace TachoShareAgent.Service
{
    public class DriverService
    {
        private IDriverRepository driverRepository;
        private IFileService fileService;
        private ITachoShareClient tachoShareClient;

        public DriverService(ITachoShareClient client, IDriverRepository driverRepo, IFileService fservice)
        {
            this.driverRepository = driverRepo;
            this.fileService = fservice;
            this.tachoShareClient = client;
        }

        /// <summary>
        /// Cancellation is checked before the list is fetched and after each driver that needed
        /// downloading. A driver already up to date does not trigger the check.
        /// </summary>
        public async Task GetDriversData(CancellationTokenSource cancelToken)
        {
            if (cancelToken != null && cancelToken.IsCancellationRequested)
            {
                return;
            }

            DriversList driverList = null;
            try
            {
                driverList = await tachoShareClient.GetDrivers();

                // A null list or null items throws here. The exception filter at the catch
                // swallows only that case, so other null dereferences still propagate.
                foreach (DriverRest restDriver in driverList.items)
                {
                    if (!restDriver.lastDownloadDate.HasValue)
                    {
                        continue;
                    }

                    Driver driver = driverRepository.GetByCardNumberAndCountryCode(restDriver.cardNumber,
                        restDriver.countryCode);
                    bool newDriver = driver == null;

                    // An existing record with no stored date gets the day before
                    // TWO_YEARS_AGO_DATE, so IsUpdateNeeded has a parsable value to compare.
                    if (!newDriver && string.IsNullOrEmpty(driver.lastDownloadDate))
                    {
                        driver.lastDownloadDate =
                            DateUtils.DateToIsoString(DateUtils.TWO_YEARS_AGO_DATE.PlusDays(-1));
                    }

                    // New drivers always download. Existing ones download only when the server
                    // date is strictly later than the stored date.
                    var isCompletedDownload = !newDriver && !IsUpdateNeeded(restDriver, driver);

                    if (!isCompletedDownload)
                    {
                        var downloadDate = newDriver ? DateUtils.TWO_YEARS_AGO_DATE : driver.PlusOneDay();
                        // To is one day past the server's last download date.
                        var to = restDriver.lastDownloadDate.Value.PlusDays(1);

                        // Example with offsets from downloadDate and a server date at +150: to
                        // starts at +151 and is clamped to +90, and the stored date becomes +89.
                        // The next window runs +90 to +151 and stores +150, and since +151 is
                        // after +150 the loop ends. A failed request stores nothing, but the loop
                        // still advances.
                        while (!isCompletedDownload)
                        {
                            to = DateUtils.GetValidDateRange(downloadDate, to);

                            if (await fileService.RequestFile(restDriver.cardNumber,
                                restDriver.countryCode, downloadDate, to))
                            {
                                // The record is added only after its first successful file. If
                                // that first request fails, the driver stays new on the next run.
                                if (newDriver)
                                {
                                    driver = new Driver
                                    {
                                        cardNumber = restDriver.cardNumber,
                                        countryCode = restDriver.countryCode
                                    };
                                    driverRepository.Add(driver);
                                    newDriver = false;
                                }

                                // The stored date is one day before to.
                                driver.lastDownloadDate =
                                    DateUtils.DateToIsoString(to.PlusDays(-1));
                                driverRepository.Save();
                            }

                            if (to > restDriver.lastDownloadDate)
                            {
                                isCompletedDownload = true;
                            }
                            else
                            {
                                downloadDate = DateUtils.AddMaxPeriodToDate(downloadDate);
                                to = DateUtils.GetValidDateRange(
                                    downloadDate,
                                    restDriver.lastDownloadDate.Value.PlusDays(1));
                            }
                        }

                        if (cancelToken != null && cancelToken.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                }
            }
            catch (NullReferenceException) when (driverList?.items == null)
            {
                //no drivers - skip sync
            }
        }

        /// <summary>
        /// Parses the stored ISO string, and an unparsable value makes .Value throw. Returns true
        /// only when the server date is later.
        /// </summary>
        private bool IsUpdateNeeded(DriverRest restDriver, Driver driver)
        {
            return restDriver.lastDownloadDate.Value.CompareTo(LocalDatePattern.Iso.Parse(driver.lastDownloadDate)
                .Value) > 0;
        }
    }
}
