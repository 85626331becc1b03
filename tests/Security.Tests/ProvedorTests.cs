/*
 * Runs the library's client flows against the local provider server from ProvedorFixture:
 * application registration, key-use authorization by QR code or push, proxy settings, token
 * exchange, certificate discovery, signing, encryption and update packages. Many tests overwrite
 * fields of the shared BLLGlobal.Instance or the database path and restore them in finally, so a
 * failure does not disturb later tests; this relies on tests not running in parallel. Descobrir
 * returns the one certificate the provider lists for a token, both as the library's record and as
 * a parsed X509Certificate2.
 */
using BLL;
using INFO;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    public class ProvedorTests : IClassFixture<ProvedorFixture>
    {
        private readonly ProvedorFixture provedor;

        public ProvedorTests(ProvedorFixture provedor)
        {
            this.provedor = provedor;
        }

        private async Task<(INFOCertificado, X509Certificate2)> Descobrir(string token)
        {
            // Single() throws when the provider lists zero or several certificates, so each token
            // must see exactly one.
            var certificado = (await new BLLGerenciarCertificado().BoObterCertificadoDigital(token)).Certificados.Single();
            return (certificado, new BLLGerenciarCertificado().ObterCertificado(certificado.CertificadoBase64));
        }

        [Fact]
        public async Task RegistrarAAplicacaoGuardaClientIdESecret()
        {
            var anterior = BLLGlobal.Instance.ClientId;
            await new BLLAplicacao().BoRegistrarAplicacao();
            Assert.False(string.IsNullOrEmpty(BLLGlobal.Instance.ClientId));
            // A fresh registration must issue a new client id, not reuse the one from the fixture.
            Assert.NotEqual(anterior, BLLGlobal.Instance.ClientId);
            Assert.False(string.IsNullOrEmpty(BLLGlobal.Instance.ClientSecret));

            var urlVidas = BLLGlobal.Instance.UrlVidas;
            // A path the server does not serve makes registration throw InvalidOperationException;
            // the real URL is put back in finally.
            BLLGlobal.Instance.UrlVidas = provedor.Endereco + "inexistente/";
            try
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() => new BLLAplicacao().BoRegistrarAplicacao());
            }
            finally
            {
                BLLGlobal.Instance.UrlVidas = urlVidas;
            }
        }

        [Fact]
        public async Task PedidoDeAutorizacaoPorQrCodeSessaoEClienteDesconhecido()
        {
            var bll = new BLLAutorizacaoUsoChave();
            var qrcode = await bll.BoSolicitarAutorizacaoUsoChavePrivada("11122233344", INFOEnum.TIPO_AUTENTICACAO.QRCODE, null, null);
            // The first item is the request id, a GUID; the second holds the QR code bytes, which
            // must start with the expected four header bytes.
            Assert.True(Guid.TryParse(qrcode.Item1, out _));
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, qrcode.Item2.Take(4));
            Assert.Equal(".Net VIDaaS Connect", BLLGlobal.Instance.DescricaoAplicacao);
            var verificador = BLLGlobal.Instance.CodeVerifier;

            // A push request with a 600-second validity must yield a token whose ExpiresIn is
            // exactly 600.
            var sessao = await provedor.ObterToken("11122233344", INFOEnum.TIPO_AUTENTICACAO.PUSH, 600);
            Assert.Equal(600, sessao.ExpiresIn);
            // Each new request is expected to create a new code verifier, so it differs after a
            // second flow.
            Assert.NotEqual(verificador, BLLGlobal.Instance.CodeVerifier);

            var clientId = BLLGlobal.Instance.ClientId;
            BLLGlobal.Instance.ClientId = "desconhecido";
            try
            {
                // An unknown client id makes the request return null rather than throw.
                Assert.Null(await bll.BoSolicitarAutorizacaoUsoChavePrivada("11122233344", INFOEnum.TIPO_AUTENTICACAO.QRCODE, null, null));
            }
            finally
            {
                BLLGlobal.Instance.ClientId = clientId;
            }
        }

        [Fact]
        public async Task PedidoDoQrCodePassaPeloProxyManualSalvoOsEnderecosDaExcecao()
        {
            var banco = DAL.DALConexao.CaminhoBanco;
            var (urlVidas, urlTrustedServices) = (BLLGlobal.Instance.UrlVidas, BLLGlobal.Instance.UrlTrustedServices);
            // An empty database is swapped in so the proxy rows written here reach no other test;
            // the path and both URLs are restored in finally.
            DAL.DALConexao.CaminhoBanco = Ambiente.NovoBanco();
            try
            {
                // The stand-in is also the proxy; psc.invalid resolves only through it.
                var proxy = new Uri(provedor.Endereco);
                // Manual proxy at the server's host and port; the semicolon-separated bypass list
                // does not match psc.invalid, so those requests must go through the proxy.
                new BLLProxy().InserirConfiguracaoProxy(new INFOProxy { IdProxy = Guid.NewGuid().ToString(), IsProxyManual = true, HTTP = "http://" + proxy.Host, Porta = proxy.Port.ToString(), NaoUtilizarProxyEnderecos = "intranet.empresa.example;outro.example" });
                BLLGlobal.Instance.UrlVidas = "http://psc.invalid/v0/";
                BLLGlobal.Instance.UrlTrustedServices = "http://psc.invalid/";
                var qrcode = await new BLLAutorizacaoUsoChave().BoSolicitarAutorizacaoUsoChavePrivada("11122233344", INFOEnum.TIPO_AUTENTICACAO.QRCODE, null, null);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, qrcode.Item2.Take(4));

                // A proxy that refuses every connection; the stand-in's address is in the bypass list.
                new BLLProxy().InserirConfiguracaoProxy(new INFOProxy { IdProxy = Guid.NewGuid().ToString(), IsProxyManual = true, HTTP = "http://127.0.0.1", Porta = "1", NaoUtilizarProxyEnderecos = "intranet.empresa.example;" + proxy.Host });
                // The URLs point back at the server directly, whose host is on the bypass list.
                BLLGlobal.Instance.UrlVidas = provedor.Endereco + "v0/";
                BLLGlobal.Instance.UrlTrustedServices = provedor.Endereco;
                Assert.NotNull(await new BLLAutorizacaoUsoChave().BoSolicitarAutorizacaoUsoChavePrivada("11122233344", INFOEnum.TIPO_AUTENTICACAO.QRCODE, null, null));
            }
            finally
            {
                DAL.DALConexao.CaminhoBanco = banco;
                (BLLGlobal.Instance.UrlVidas, BLLGlobal.Instance.UrlTrustedServices) = (urlVidas, urlTrustedServices);
            }
        }

        [Fact]
        public async Task CodigoDeAutorizacaoSoDepoisDeAprovado()
        {
            var bll = new BLLAutorizacaoUsoChave();
            var jti = (await bll.BoSolicitarAutorizacaoUsoChavePrivada("11122233344", INFOEnum.TIPO_AUTENTICACAO.QRCODE, null, null)).Item1;
            // Before approval, asking for the code returns an empty string instead of waiting or
            // throwing.
            Assert.Equal("", await bll.BoVerificarObterCodigoAutorizacao(jti));
            await provedor.Aprovar(jti);
            // After approval the same request id yields a non-empty code.
            Assert.False(string.IsNullOrEmpty(await bll.BoVerificarObterCodigoAutorizacao(jti)));
        }

        [Fact]
        public async Task TokenDeAcessoESegredoErrado()
        {
            var bll = new BLLAutorizacaoUsoChave();
            var jti = (await bll.BoSolicitarAutorizacaoUsoChavePrivada("11122233344", INFOEnum.TIPO_AUTENTICACAO.QRCODE, null, null)).Item1;
            await provedor.Aprovar(jti);
            var codigo = await bll.BoVerificarObterCodigoAutorizacao(jti);
            var segredo = BLLGlobal.Instance.ClientSecret;
            BLLGlobal.Instance.ClientSecret = "errado";
            try
            {
                // A wrong secret makes the exchange throw with this message; the real secret is
                // restored in finally.
                var erro = Assert.Throws<InvalidOperationException>(() => new BLLGerenciarTokenAutorizacao().BoObterTokenAutorizacao(codigo));
                Assert.Equal("client_id ou client_secret inválido", erro.Message);
            }
            finally
            {
                BLLGlobal.Instance.ClientSecret = segredo;
            }
            // The failed attempt did not use up the code, so exchanging it again with the right
            // secret is expected to succeed.
            var token = new BLLGerenciarTokenAutorizacao().BoObterTokenAutorizacao(codigo);
            Assert.False(string.IsNullOrEmpty(token.AccessToken));
            Assert.True(token.ExpiresIn > 0);
        }

        [Fact]
        public async Task DescobreOCertificadoComOToken()
        {
            var (certificado, x509) = await Descobrir((await provedor.ObterToken("55566677788")).AccessToken);
            Assert.False(string.IsNullOrEmpty(certificado.Alias));
            Assert.Equal("55566677788", new BLLGerenciarCertificado().ObterCPFCNPJDoCertificado(certificado.CertificadoBase64));
            Assert.NotNull(x509.GetRSAPublicKey());
            // An unusable token gives null instead of throwing.
            Assert.Null(await new BLLGerenciarCertificado().BoObterCertificadoDigital("invalido"));
        }

        [Fact]
        public async Task AssinaComESemAlgoritmoERecusaRemoveOTokenEmCache()
        {
            var sessao = await provedor.ObterToken("99988877766", INFOEnum.TIPO_AUTENTICACAO.PUSH, 600);
            var (certificado, x509) = await Descobrir(sessao.AccessToken);
            // Signing takes the access token from the shared global field rather than from an
            // argument.
            BLLGlobal.Instance.TokenAcesso = sessao.AccessToken;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("documento"));
            var bll = new BLLAssinarDados();

            // With algorithm: the hash is sent along with an identifier for its algorithm, and the
            // raw signature must verify as SHA-256 with PKCS#1 v1.5 under the certificate's public
            // key.
            var comAlgoritmo = await bll.Assinar(new INFONamedPipe { ACAONamedPipe = (int)ACAO_NAMED_PIPE.ASSINATURA_COM_CRYPTOALG, Alias = "doc", ValorBase64 = Convert.ToBase64String(hash), HashAlgorithm = "2.16.840.1.101.3.4.2.1", SignatureFormat = "RAW", PaddingMethod = "PKCS1V1_5" }, certificado.Alias);
            var assinatura = Convert.FromBase64String((string)JObject.Parse(comAlgoritmo.JsonRetornoAPI)["signatures"][0]["raw_signature"]);
            Assert.True(x509.GetRSAPublicKey().VerifyHash(hash, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // Without algorithm: the caller puts the fixed prefix in front of the hash itself and
            // the service signs those bytes as given; the result must still verify the same way
            // over the bare hash.
            var digestInfo = Convert.FromHexString("3031300d060960864801650304020105000420").Concat(hash).ToArray();
            var semAlgoritmo = await bll.Assinar(new INFONamedPipe { ACAONamedPipe = (int)ACAO_NAMED_PIPE.ASSINATURA_SEM_CRYPTOALG, Alias = "doc", ValorBase64 = Convert.ToBase64String(digestInfo), SignatureFormat = "RAW", PaddingMethod = "PKCS1V1_5" }, certificado.Alias);
            assinatura = Convert.FromBase64String((string)JObject.Parse(semAlgoritmo.JsonRetornoAPI)["signatures"][0]["raw_signature"]);
            Assert.True(x509.GetRSAPublicKey().VerifyHash(hash, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // Stores the certificate and caches its token so the rejection path has an entry to
            // clear.
            CertificadoTests.InserirNoBanco(certificado.Alias, x509);
            new BLLGerenciarTokenAutorizacao().InserirTokenAutorizacao(new INFOCacheAutorizacaoToken { CertificateFingerprint = x509.Thumbprint, AccessToken = sessao.AccessToken });
            BLLGlobal.Instance.TokenAcesso = "recusado";
            // A rejected token makes signing return null and removes the cached token for that
            // thumbprint; the database row is then removed by hand.
            Assert.Null(await bll.AssinarComCryptoAlg(new INFONamedPipe { Alias = "doc", ValorBase64 = Convert.ToBase64String(hash), HashAlgorithm = "2.16.840.1.101.3.4.2.1" }, certificado.Alias));
            Assert.Null(new BLLGerenciarTokenAutorizacao().BoObterCacheAutorizacaoToken(x509.Thumbprint));
            new DAL.DALCertificado().RemoverCertificado(x509.Thumbprint);
        }

        [Fact]
        public async Task CifraComOCertificadoERecusaTokenInvalido()
        {
            var token = (await provedor.ObterToken("12312312312")).AccessToken;
            var (certificado, x509) = await Descobrir(token);
            var pedido = new INFONamedPipe { ACAONamedPipe = (int)ACAO_NAMED_PIPE.ENCRYPT, Alias = "texto", ValorBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("segredo")) };
            BLLGlobal.Instance.TokenAcesso = token;
            var cifrado = await new BLLEncryptDecrypt().EncryptDecrypt(pedido, certificado.Alias);
            // RSA encryption gives ciphertext exactly as long as the key in bytes; for example, a
            // 2048-bit key gives 256 bytes.
            Assert.Equal(x509.GetRSAPublicKey().KeySize / 8, Convert.FromBase64String((string)JObject.Parse(cifrado.JsonRetornoAPI)["data"]).Length);
            BLLGlobal.Instance.TokenAcesso = "recusado";
            // The same request with a rejected token returns null.
            Assert.Null(await new BLLEncryptDecrypt().EncryptDecrypt(pedido, certificado.Alias));
        }

        [Fact]
        public void AtualizacaoPeloBucketConfereOHash()
        {
            var conteudo = Encoding.UTF8.GetBytes("pacote da versao 4.1.0");
            var hash = Convert.ToHexString(SHA512.HashData(conteudo)).ToLower();
            // The bucket folder served by the local server gets a package plus a configuration
            // JSON naming its version, file name and lowercase hex SHA-512.
            File.WriteAllBytes(Path.Combine(provedor.Bucket, "cliente_4_1_0.zip"), conteudo);
            File.WriteAllText(Path.Combine(provedor.Bucket, "update_configuration.json"), new JObject { ["version"] = "4.1.0", ["file_name"] = "cliente_4_1_0.zip", ["hash_file"] = hash }.ToString());
            var bll = new BLLGerenciarAtualizacaoAutomatica();

            var configuracao = bll.VerificarUltimaVersaoCliente("update_configuration.json");
            Assert.Equal(("4.1.0", "cliente_4_1_0.zip", hash), (configuracao.Versao, configuracao.NomeArquivo, configuracao.HashArquivo));
            Assert.Equal(Convert.ToBase64String(conteudo), bll.ObterUltimaVersaoCliente(configuracao.NomeArquivo, configuracao.HashArquivo).ArquivoAtualizacaoBase64);
            // A wrong hash of the same length does not match the content, so the download is
            // refused with null.
            Assert.Null(bll.ObterUltimaVersaoCliente(configuracao.NomeArquivo, new string('0', 128)));
        }

        [Fact]
        public void ServidorDeAtualizacaoRegistraERemoveAVersao()
        {
            var bll = new BLLGerenciarAtualizacaoAutomatica();
            // "pacote" goes in as the package and comes back from the lookup as the Base64 of its
            // ASCII bytes, returned to a caller on the older 4.0.0.
            Assert.True(bll.RegistrarVersao(new INFOAtualizacao { Versao = "5.0.0", IsAtualizacaoObrigatoria = true, ArquivoAtualizacaoBase64 = "pacote" }));
            var registrada = bll.ObterUltimaVersaoBaseLocalServer("4.0.0");
            Assert.Equal("5.0.0", registrada.Versao);
            Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("pacote")), registrada.ArquivoAtualizacaoBase64);
            // After removing the version, the same lookup returns null.
            Assert.True(bll.RemoverVersaoAtualizacao());
            Assert.Null(bll.ObterUltimaVersaoBaseLocalServer("4.0.0"));
        }
    }
}
