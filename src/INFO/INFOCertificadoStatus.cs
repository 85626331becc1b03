/*
 * Certificate discovery answer: a status and a list of entries. Each entry holds an alias and a
 * Base64 certificate that ObterCertificado can turn into an X509 object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace INFO
{
    public class INFOCertificadoStatus
    {
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("certificates")]
        public List<INFOCertificado> Certificados { get; set; }
    }

    public class INFOCertificado
    {
        [JsonProperty("alias")]
        public string Alias { get; set; }
        [JsonProperty("certificate")]
        public string CertificadoBase64 { get; set; }
    }
}
