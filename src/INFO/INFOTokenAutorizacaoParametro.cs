/*
 * Token response: the access token and its lifetime in seconds, read from expires_in.
 */
using Newtonsoft.Json;

namespace INFO
{
    public class INFOTokenAutorizacaoParametro
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
