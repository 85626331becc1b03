/*
 * Pairs a certificate fingerprint with its cached access token, as stored in token_autorizacao.
 */
namespace INFO
{
    public class INFOCacheAutorizacaoToken
    {
        public string CertificateFingerprint { get; set; }
        public string AccessToken { get; set; }
    }
}
