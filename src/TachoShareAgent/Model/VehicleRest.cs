/*
 * JSON shapes for the vehicle list, where each entry has a VIN and an optional last activity date.
 */
using Newtonsoft.Json;
using NodaTime;
using System.Collections.Generic;

namespace TachoShareAgent.Model
{
    public class VehicleRest
    {
        public string vin { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public LocalDate? lastActivityDate { get; set; }
    }

    public class VehiclesList
    {
        public IList<VehicleRest> items { get; set; }
    }
}
