/*
 * Carries the client_id and client_secret pair read from JSON.
 */
using Newtonsoft.Json;

namespace INFO
{
    public class INFOAplicacaoParametro
    {
        [JsonProperty("client_id")]
        public string ClientId { get; set; }
        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }
    }
}
