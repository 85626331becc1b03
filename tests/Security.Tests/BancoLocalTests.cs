/*
 * Checks two local-database tables keyed by certificate fingerprint: cached authorization tokens,
 * which are stored, read back and removed, and token validity times, where a second insert for the
 * same fingerprint replaces the first.
 */
using BLL;
using INFO;
using Xunit;

namespace Security.Tests
{
    public class BancoLocalTests
    {
        [Fact]
        public void CacheDoTokenGuardaObtemERemovePorFingerprint()
        {
            var bll = new BLLGerenciarTokenAutorizacao();
            Assert.True(bll.InserirTokenAutorizacao(new INFOCacheAutorizacaoToken { CertificateFingerprint = "AB12", AccessToken = "token-1" }));
            Assert.Equal("token-1", bll.BoObterCacheAutorizacaoToken("AB12").AccessToken);
            // An unknown fingerprint gives null rather than an exception.
            Assert.Null(bll.BoObterCacheAutorizacaoToken("CD34"));
            Assert.True(bll.RemoverTokenAutorizacao("AB12"));
            Assert.Null(bll.BoObterCacheAutorizacaoToken("AB12"));
        }

        [Fact]
        public void ValidadeDoTokenSubstituiADoMesmoCertificado()
        {
            var bll = new BLLGerenciarCertificado();
            Assert.True(bll.InserirValidadeToken(new INFOValidadeToken { CertificateFingerprint = "F1", TempoValidade = 10 }));
            Assert.True(bll.InserirValidadeToken(new INFOValidadeToken { CertificateFingerprint = "F1", TempoValidade = 60 }));
            bll.InserirValidadeToken(new INFOValidadeToken { CertificateFingerprint = "F2", TempoValidade = 5 });
            Assert.Equal(60, bll.ObterValidadeToken("F1").TempoValidade);
            // Only F-prefixed rows are counted because the shared database may hold rows from
            // other tests; F1 must appear once despite two inserts.
            Assert.Equal(2, bll.ListarValidadeToken().FindAll(v => v.CertificateFingerprint.StartsWith("F")).Count);
            Assert.True(bll.RemoverValidadeToken("F1"));
            Assert.Null(bll.ObterValidadeToken("F1"));
            // Removes F2 so this test leaves none of its rows behind.
            bll.RemoverValidadeToken("F2");
        }
    }
}
