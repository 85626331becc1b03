/*
 * Holds process-wide settings in one shared instance: service base URLs (with defaults for the
 * provider API and the bucket), OAuth client credentials, PKCE verifier, current access token and
 * a log4net logger. Callers overwrite properties directly, so a value set anywhere is seen
 * everywhere.
 */
using log4net;

namespace BLL
{
    public class BLLGlobal
    {
        public static readonly ILog LOG = LogManager.GetLogger(typeof(BLLGlobal));
        public static BLLGlobal Instance { get; } = new BLLGlobal();

        public string UrlVidas { get; set; } = "https://certificado.provedor.example/v0/";
        public string UrlTrustedServices { get; set; }
        public string UrlAtualizacao { get; set; }
        public string UrlBucket { get; set; } = "https://storage.googleapis.com/your-bucket-id/";
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string CodeVerifier { get; set; }
        public string TokenAcesso { get; set; }
        public string DescricaoAplicacao { get; set; }
        public string GravaLogCompleto { get; set; } = "N";
    }
}
