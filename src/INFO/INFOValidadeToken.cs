/*
 * Pairs a certificate fingerprint with a token lifetime, as stored in validade_token.
 */
namespace INFO
{
    public class INFOValidadeToken
    {
        public string CertificateFingerprint { get; set; }
        public int TempoValidade { get; set; }
    }
}
