/*
 * Holds the access and refresh tokens from a token reply; opt-in serialization maps only these two
 * fields.
 */
using Newtonsoft.Json;

namespace TachoShareAgent
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Token
    {

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

    }
}
