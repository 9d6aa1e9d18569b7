/*
 * Talks to the TachoShare REST service over HttpClient. It builds endpoint URIs from
 * ConnectionSettings, adds query parameters, and sends every GET through the authenticator as a
 * function that builds the request, since an HttpRequestMessage can be sent only once. JSON bodies
 * are parsed with NodaTime-aware serializer settings, binary bodies become installers or
 * exportable tachograph files, and 204 yields null or default. Other statuses become
 * ServerResponseException, except that a tachograph file error whose body contains the
 * mixed-generation marker becomes a MixedGenerationException.
 */
namespace TachoShareAgent
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Mime;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    using Common.Logging;
    using Model;
    using NodaTime;
    using NodaTime.Serialization.JsonNet;
    using NodaTime.Text;
    using TachoShareLibrary;

    using File = System.IO.File;
    using System.Net.Http.Formatting;
    using Newtonsoft.Json;

    public class TachoShareClientRest : ITachoShareClient
    {
        const string VEHICLES_PATH = "/vehicles";
        const string VEHICLES_FILE_PATH = "/vehicles/{0}/files";
        const string DRIVERS_PATH = "/drivers";
        const string DRIVERS_FILE_PATH = "/drivers/{0}/files";
        const string VERSION_PATH = "/nextDesktopAppVersion";
        const string INSTALLER_PATH = "/installer";
        /// <summary>
        /// Public marker text; GetTachoFile turns an error body that contains it into a
        /// MixedGenerationException.
        /// </summary>
        public const string MIXED_GENERATION_EXCEPTION_CONTENT = "A different tachograph generation was detected on";

        private readonly ILog logger;

        /// <summary>
        /// Produces ISO year-month-day text; it is only reached after ToStringOrEmpty has ruled out
        /// null, so GetValueOrDefault never falls back.
        /// </summary>
        private static readonly Func<LocalDate?, string> LOCALDATE_TO_STRING = o => LocalDatePattern.Iso.Format(o.GetValueOrDefault());

        private readonly HttpClient client;

        private readonly IAuthenticator authn;

        /// <summary>
        /// Shared by all instances and configured with the Tzdb provider so NodaTime types in JSON
        /// payloads deserialize.
        /// </summary>
        private static JsonSerializerSettings settings = new JsonSerializerSettings().ConfigureForNodaTime(DateTimeZoneProviders.Tzdb);

        /// <summary>
        /// Creates its own HttpClient; the other constructor lets a caller supply one.
        /// </summary>
        public TachoShareClientRest(ILogFactory logFactory, IAuthenticator authn)
            : this(new HttpClient(), logFactory, authn)
        {
        }

        public TachoShareClientRest(HttpClient client, ILogFactory logFactory, IAuthenticator authn)
        {
            this.client = client;
            this.logger = logFactory.GetTypeLogger<TachoShareClientRest>();
            this.authn = authn;
        }

        public async Task<VehiclesList> GetVehicles()
        {
            this.logger.Info("Requesting vehicles");
            return await this.GetItems<VehiclesList>(AddPath(ConnectionSettings.GetTachoShare(), VEHICLES_PATH));
        }

        public async Task<ExportableTachoFile> GetVehicleFile(string vin, LocalDate? from, LocalDate? to, FileFormat format)
        {
            var endpoint = AddPath(ConnectionSettings.GetTachoShare(), VEHICLES_FILE_PATH, vin);
            // A null from or to date becomes an empty parameter value instead of being left out.
            endpoint = AddQuery(endpoint, new Dictionary<string, string>() {
                { "activityDate-from", ToStringOrEmpty(from, LOCALDATE_TO_STRING) },
                { "activityDate-to", ToStringOrEmpty(to, LOCALDATE_TO_STRING) },
                { "format", ToStringOrEmpty(format, (o) => FileFormatExtensions.ToString(o, Model.Type.Vehicle)) }
            });
            this.logger.InfoFormat("Requesting vehicle files for '{0}': {1}", vin, endpoint.ToString());

            return await GetTachoFile(endpoint);
        }

        public async Task<DriversList> GetDrivers()
        {
            this.logger.Info("Requesting drivers");
            return await this.GetItems<DriversList>(AddPath(ConnectionSettings.GetTachoShare(), DRIVERS_PATH));
        }

        public async Task<AppVersionRest> GetNextAppVersion(string currentAppVersion)
        {
            this.logger.Info("Checking next app version for current version: " + currentAppVersion);
            // A 204 response yields null here, which is logged as already up to date.
            AppVersionRest nextAppVersion = await this.GetItems<AppVersionRest>(AddPath(ConnectionSettings.GetTachoShare(), VERSION_PATH + "/" + currentAppVersion));
            if (nextAppVersion != null)
            {
                var version = AppVersionRest.appVersionToString(nextAppVersion.major, nextAppVersion.minor, nextAppVersion.patch);
                this.logger.Info("Next version found (for " + currentAppVersion + "): " + version);
            }
            else
            {
                this.logger.Info("TachoShare up to date. No next version for " + currentAppVersion);
            }
            return nextAppVersion;
        }

        public async Task<InstallerRest> GetVersionInstaller(long versionId)
        {
            this.logger.Info("Checking installer for version id : " + versionId.ToString());
            // Builds the version path, then the numeric id, then the installer path; for example,
            // id 42 gives /nextDesktopAppVersion/42/installer.
            InstallerRest receivedInstaller = await this.GetInstaller(AddPath(ConnectionSettings.GetTachoShare(), VERSION_PATH + "/" +  versionId.ToString() + INSTALLER_PATH));
            if (receivedInstaller != null)
            {
                this.logger.Info("Installer of version with id " + versionId.ToString() + " retrieved");
            }
            else
            {
                this.logger.Error("An error occurred when retrieving the installer of version " + versionId.ToString());
            }
            return receivedInstaller;
        }

        public async Task<ExportableTachoFile> GetDriverFile(string cardNumber, byte countryCode, LocalDate? from, LocalDate? to, FileFormat format)
        {
            var countryCodeHex = ByteHexConverter.Write(countryCode);

            var endpoint = AddPath(ConnectionSettings.GetTachoShare(), DRIVERS_FILE_PATH, cardNumber);
            endpoint = AddQuery(endpoint, new Dictionary<string, string>() {
                { "countryCode", countryCodeHex },
                { "downloadDate-from", ToStringOrEmpty(from, LOCALDATE_TO_STRING) },
                { "downloadDate-to", ToStringOrEmpty(to, LOCALDATE_TO_STRING) },
                { "format", ToStringOrEmpty(format, (o) => FileFormatExtensions.ToString(o, Model.Type.Driver)) }
            });
            this.logger.InfoFormat("Requesting driver files for '{0}[{1}]': {2}", cardNumber, countryCodeHex, endpoint.ToString());

            return await GetTachoFile(endpoint);
        }

        /// <summary>
        /// Sends an authenticated GET and maps the status. 200 is parsed as JSON into T, and 204
        /// returns default(T), which is null for reference types. Any other status is read into a
        /// ServerResponseException and thrown.
        /// </summary>
        private async Task<T> GetItems<T>(Uri endpoint)
        {
            var response = await authn.AuthenticateAndSend(client, () => new HttpRequestMessage()
            {
                Method = HttpMethod.Get,
                RequestUri = endpoint
            });

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    this.logger.Info("Status Code: OK");
                    return await MediaTypeNamesExtra.ApplicationExtra.ParseJsonResponse<T>(response, settings);

                case HttpStatusCode.NoContent:
                    this.logger.Info("Empty response received. Status Code: 204 No Content");
                    return default(T);

                default:
                    this.logger.Info("The following unexpected Status Code was received: " + response.StatusCode.ToString());
                    throw await UnexpectedStatusToThrow(() => new HttpRequestMessage()
                    {
                        Method = HttpMethod.Get,
                        RequestUri = endpoint
                    }, response);
            }
        }

        /// <summary>
        /// Works like GetItems but asks for octet-stream or JSON and returns the raw body bytes as
        /// the installer.
        /// </summary>
        private async Task<InstallerRest> GetInstaller(Uri endpoint)
        {
            Func<HttpRequestMessage> requestBuilder = () =>
            {
                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Get,
                    RequestUri = endpoint
                };
                // Accept is reset, then lists binary before JSON.
                request.Headers.Accept.Clear();
                request.Headers.Accept.Add(MediaTypeNamesExtra.ApplicationExtra.OctetMime);
                request.Headers.Accept.Add(MediaTypeNamesExtra.ApplicationExtra.JsonMime);
                return request;
            };

            var response = await authn.AuthenticateAndSend(client, requestBuilder);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    this.logger.Info("Status Code: OK");

                    return new InstallerRest{
                        installer =  await response.Content.ReadAsByteArrayAsync()
                    };

                case HttpStatusCode.NoContent:
                    this.logger.Info("Empty response received. Status Code: 204 No Content");
                    return null;

                default:
                    this.logger.Info("The following unexpected Status Code was received: " + response.StatusCode.ToString());
                    throw await UnexpectedStatusToThrow(requestBuilder, response);
            }
        }

        /// <summary>
        /// Downloads one exportable file. On 200 the name is the Content-Disposition filename with
        /// surrounding quotes trimmed, and the body becomes the data; 204 means nothing to export
        /// and returns null.
        /// </summary>
        private async Task<ExportableTachoFile> GetTachoFile(Uri endpoint)
        {
            Func<HttpRequestMessage> requestBuilder = () =>
            {
                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Get,
                    RequestUri = endpoint
                };
                request.Headers.Accept.Clear();
                request.Headers.Accept.Add(MediaTypeNamesExtra.ApplicationExtra.OctetMime);
                request.Headers.Accept.Add(MediaTypeNamesExtra.ApplicationExtra.JsonMime);

                return request;
            };
            var response = await authn.AuthenticateAndSend(client, requestBuilder);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:

                    // Requires a Content-Disposition header with a filename; without one, the
                    // dereference throws NullReferenceException.
                    return new ExportableTachoFile {
                        name = response.Content.Headers.ContentDisposition.FileName.Trim('"'),
                        data = await response.Content.ReadAsByteArrayAsync()
                    };
                
                case HttpStatusCode.NoContent:
                    return null;

                default:
                    // Error bodies are checked for the mixed-generation marker before falling back
                    // to ServerResponseException.
                    if (await IsMixedGenerationResponseAsync(response))
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        throw new MixedGenerationException(GetTachographDateChangeFromContentString(responseContent));
                    }

                    throw await UnexpectedStatusToThrow(requestBuilder, response);
            }
        }

        /// <summary>
        /// Returns "" for null. For a non-nullable value type such as FileFormat the null check is
        /// always false, so stringify always runs.
        /// </summary>
        private static string ToStringOrEmpty<T>(T obj, Func<T,string> stringify)
        {
            if(obj == null)
            {
                return "";
            }

            return stringify(obj);
        }

        /// <summary>
        /// Fills the template with String.Format and resolves the result against the base URI.
        /// Because the templates start with '/', a base path of /api plus /vehicles resolves to
        /// /vehicles, not /api/vehicles.
        /// </summary>
        private static Uri AddPath(Uri current, string pathTemplate, params string[] pathValues)
        {
            return new Uri(current, String.Format(pathTemplate, pathValues));
        }

        /// <summary>
        /// Existing query parameters are kept and the new ones appended; UriBuilder then rebuilds
        /// the URI with the combined query.
        /// </summary>
        private static Uri AddQuery(Uri current, Dictionary<string, string> queryParams)
        {
            var queryString = current.ParseQueryString();

            foreach(var param in queryParams)
            {
                queryString.Add(param.Key, param.Value);
            }

            var builder = new UriBuilder(current)
            {
                Query = queryString.ToString()
            };
            return builder.Uri;
        }

        /// <summary>
        /// Reads the whole response body as text and wraps it with the status code. AfterSync and
        /// UpdateProcessErrorHandling later search the formatted text for invalid_token or
        /// invalid_grant.
        /// </summary>
        private static async Task<Exception> UnexpectedStatusToThrow(Func<HttpRequestMessage> requestBuilder, HttpResponseMessage response)
        {
            var status = response.StatusCode;
            var responseContent = await response.Content.ReadAsStringAsync();

            return new ServerResponseException(status, responseContent);
        }

        private async Task<bool> IsMixedGenerationResponseAsync(HttpResponseMessage response)
        {
            return (await response.Content.ReadAsStringAsync()).Contains(MIXED_GENERATION_EXCEPTION_CONTENT);
        }

        /// <summary>
        /// Takes the first text shaped like yyyy-MM-dd in the body; if there is none, Match.Value
        /// is empty and ParseExact throws FormatException.
        /// </summary>
        private LocalDate GetTachographDateChangeFromContentString(string content)
        {
            return LocalDate.FromDateTime(DateTime.ParseExact(Regex.Match(content, @"\d{4}\-\d{2}\-\d{2}").Value,
                                                              "yyyy-MM-dd",
                                                              null));
        }
    }
}
