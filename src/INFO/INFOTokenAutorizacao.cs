/*
 * Inputs of a token exchange: client credentials, PKCE code verifier, grant type, authorization
 * code and redirect URI.
 */
namespace INFO
{
    public class INFOTokenAutorizacao
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string CodeVerifier { get; set; }
        public string GrantType { get; set; }
        public string CodigoAutorizacao { get; set; }
        public string RedirectUri { get; set; }
    }
}
