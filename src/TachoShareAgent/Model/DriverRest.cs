/*
 * JSON shapes for the driver list returned by the server. Each entry has a card number, a country
 * code byte and an optional last download date.
 */
using Newtonsoft.Json;
using NodaTime;
using Common.Logging;
using System.Collections.Generic;

namespace TachoShareAgent.Model
{

    public class DriverRest
    {
        public string cardNumber { get; set; }

        [JsonConverter(typeof(ByteHexConverter))]
        public byte countryCode { get; set; }

        /// <summary>
        /// Null is left out when serializing. DriverService skips drivers whose date is null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public LocalDate? lastDownloadDate { get; set; }
    }

    public class DriversList
    {
        public IList<DriverRest> items { get; set; }
    }
}
