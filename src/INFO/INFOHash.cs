/*
 * Signing request body: one certificate alias and the list of hash entries to sign, serialized
 * under "hashes".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace INFO
{
    public class INFOHash
    {
        [JsonProperty("certificate_alias")]
        public string CertificateAlias { get; set; }
        [JsonProperty("hashes")]
        public List<INFOAssinaturaDigital> ListaHashes { get; set; }
    }
}
