/*
 * Keeps two SQLite tables. The first holds certificates as Base64 DER under a unique alias; the
 * second holds token lifetimes keyed by certificate fingerprint. Removing by thumbprint loads and
 * parses every stored certificate, then deletes the aliases whose thumbprint matches. Lifetime
 * rows are upserted, read singly or listed.
 */
using INFO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DAL
{
    public class DALCertificado
    {
        /// <summary>
        /// The primary key on alias allows one certificate per alias.
        /// </summary>
        private const string TabelaCertificado = "CREATE TABLE IF NOT EXISTS certificado (alias TEXT PRIMARY KEY, certificado TEXT NOT NULL)";
        private const string TabelaValidade = "CREATE TABLE IF NOT EXISTS validade_token (certificate_fingerprint TEXT PRIMARY KEY, tempo_validade INTEGER NOT NULL)";

        public List<Tuple<string, X509Certificate2>> ListarCertificadosInstalados()
        {
            using (var conexao = DALConexao.Abrir(TabelaCertificado))
                return DALConexao.Consultar(conexao, "SELECT alias, certificado FROM certificado",
                    l => Tuple.Create(l.GetString(0), X509CertificateLoader.LoadCertificate(Convert.FromBase64String(l.GetString(1)))));
        }

        public bool RemoverCertificado(string thumbprint)
        {
            // The comparison ignores case, so "ab12" matches "AB12". Where is evaluated lazily
            // inside the loop below, over a list already read and closed.
            var certificados = ListarCertificadosInstalados().Where(c => c.Item2.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));
            using (var conexao = DALConexao.Abrir(TabelaCertificado))
                foreach (var cert in certificados)
                    DALConexao.Executar(conexao, "DELETE FROM certificado WHERE alias = @alias", ("@alias", cert.Item1));
            // Returns true even when no certificate matched.
            return true;
        }

        public bool InserirValidadeToken(INFOValidadeToken validadeToken)
        {
            using (var conexao = DALConexao.Abrir(TabelaValidade))
                return DALConexao.Executar(conexao, "INSERT OR REPLACE INTO validade_token (certificate_fingerprint, tempo_validade) VALUES (@fingerprint, @tempo)",
                    ("@fingerprint", validadeToken.CertificateFingerprint), ("@tempo", validadeToken.TempoValidade)) > 0;
        }

        public bool RemoverValidadeToken(string pStrCertificateFingerprint)
        {
            using (var conexao = DALConexao.Abrir(TabelaValidade))
                DALConexao.Executar(conexao, "DELETE FROM validade_token WHERE certificate_fingerprint = @fingerprint", ("@fingerprint", pStrCertificateFingerprint));
            return true;
        }

        public INFOValidadeToken ObterValidadeToken(string pStrCertificateFingerprint)
        {
            // The primary key allows at most one row; null is returned when the fingerprint is
            // absent.
            return Listar("WHERE certificate_fingerprint = @fingerprint", ("@fingerprint", pStrCertificateFingerprint)).FirstOrDefault();
        }

        public List<INFOValidadeToken> ListarValidadeToken()
        {
            return Listar("");
        }

        /// <summary>
        /// filtro is appended to the SQL text as is; the callers here pass only fixed text and send
        /// values through parametros.
        /// </summary>
        private List<INFOValidadeToken> Listar(string filtro, params (string, object)[] parametros)
        {
            using (var conexao = DALConexao.Abrir(TabelaValidade))
                return DALConexao.Consultar(conexao, "SELECT certificate_fingerprint, tempo_validade FROM validade_token " + filtro,
                    l => new INFOValidadeToken { CertificateFingerprint = l.GetString(0), TempoValidade = l.GetInt32(1) }, parametros);
        }
    }
}
