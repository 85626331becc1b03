/*
 * JSON shape of an update descriptor from the bucket: version, file name and file hash, mapped
 * from snake_case keys.
 */
using Newtonsoft.Json;

namespace INFO
{
    public class AtualizacaoFromBucket
    {
        [JsonProperty("version")]
        public string Versao { get; set; }
        [JsonProperty("file_name")]
        public string NomeArquivo { get; set; }
        [JsonProperty("hash_file")]
        public string HashArquivo { get; set; }
    }
}
