/*
 * Checks splitting a certificate subject into name and CPF, and formatting 11-digit and 14-digit
 * numbers with their punctuation, any other length being rejected with an exception.
 */
using BLL;
using Xunit;

namespace Security.Tests
{
    public class DadosCertificadoTests
    {
        private readonly BLLGerenciarCertificado bll = new BLLGerenciarCertificado();

        [Fact]
        public void SubjectDaONomeEOCpf()
        {
            const string subject = "CN=FULANO DE TAL:12345678901, OU=Pessoa Fisica, O=ICP";
            // Name and number are split at the colon inside the CN; the OU and O attributes are
            // ignored.
            Assert.Equal("12345678901", bll.ObterCPFCNPJDoSubjectCertificado(subject));
            Assert.Equal("FULANO DE TAL", bll.ObterNomeDoSubjectCertificado(subject));
        }

        [Fact]
        public void FormataCpfECnpjERecusaOutroTamanho()
        {
            Assert.Equal("123.456.789-01", bll.FormatarCPFCNPJ("12345678901"));
            Assert.Equal("12.345.678/0001-95", bll.FormatarCPFCNPJ("12345678000195"));
            Assert.Equal("CPF ou CNPJ inválido.", Assert.Throws<System.Exception>(() => bll.FormatarCPFCNPJ("123")).Message);
        }
    }
}
