/*
 * Holds an OAuth-style error reply; opt-in serialization maps only these two JSON fields.
 */
using Newtonsoft.Json;

namespace TachoShareAgent
{
    [JsonObject(MemberSerialization.OptIn)]
    class Error
    {

        [JsonProperty("error")]
        public string ErrorCode { get; set; }
        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }

    }
}
