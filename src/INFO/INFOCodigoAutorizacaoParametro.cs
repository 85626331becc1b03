/*
 * Reads the authorization code from a JSON object's "code" key.
 */
using Newtonsoft.Json;

namespace INFO
{
    public class INFOCodigoAutorizacaoParametro
    {
        [JsonProperty("code")]
        public string CodigoAutorizacao { get; set; }
    }
}
