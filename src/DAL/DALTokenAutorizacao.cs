/*
 * Caches one access token per certificate fingerprint in the SQLite table token_autorizacao.
 * Saving upserts the token, reading gives null when the fingerprint is absent, and removing
 * deletes the row.
 */
using INFO;
using System.Linq;

namespace DAL
{
    public class DALTokenAutorizacao
    {
        /// <summary>
        /// The fingerprint is the primary key, so each certificate has at most one cached token.
        /// </summary>
        private const string Tabela = "CREATE TABLE IF NOT EXISTS token_autorizacao (certificate_fingerprint TEXT PRIMARY KEY, access_token TEXT NOT NULL)";

        public bool InserirTokenAutorizacao(INFOCacheAutorizacaoToken token)
        {
            using (var conexao = DALConexao.Abrir(Tabela))
                return DALConexao.Executar(conexao, "INSERT OR REPLACE INTO token_autorizacao (certificate_fingerprint, access_token) VALUES (@fingerprint, @token)",
                    ("@fingerprint", token.CertificateFingerprint), ("@token", token.AccessToken)) > 0;
        }

        public INFOCacheAutorizacaoToken ObterTokenAutorizacao(string pStrCertificateFingerprint)
        {
            using (var conexao = DALConexao.Abrir(Tabela))
                return DALConexao.Consultar(conexao, "SELECT certificate_fingerprint, access_token FROM token_autorizacao WHERE certificate_fingerprint = @fingerprint",
                    l => new INFOCacheAutorizacaoToken { CertificateFingerprint = l.GetString(0), AccessToken = l.GetString(1) },
                    ("@fingerprint", pStrCertificateFingerprint)).FirstOrDefault();
        }

        public bool RemoverTokenAutorizacao(string pStrCertificateFingerprint)
        {
            using (var conexao = DALConexao.Abrir(Tabela))
                DALConexao.Executar(conexao, "DELETE FROM token_autorizacao WHERE certificate_fingerprint = @fingerprint", ("@fingerprint", pStrCertificateFingerprint));
            // Returns true whether or not a row existed.
            return true;
        }
    }
}
