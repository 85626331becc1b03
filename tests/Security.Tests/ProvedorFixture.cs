/*
 * Shared by all tests in ProvedorTests: starts the local provider server once on a free loopback
 * port with a temporary bucket folder, points every service URL of the library at it, and
 * registers the application so later calls have client credentials. ObterToken chains the full
 * authorization flow: request, simulated phone approval, code retrieval and token exchange.
 */
using BLL;
using INFO;
using Microsoft.AspNetCore.Builder;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    // Starts the provider's stand-in (stubs/PscServer) on this machine and points the library at it.
    public class ProvedorFixture : IAsyncLifetime
    {
        public WebApplication Servidor;
        public string Endereco;
        public string Bucket = Directory.CreateTempSubdirectory("security-bucket").FullName;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system pick a free port; the real address is read back
            // from Urls after start.
            Servidor = PscServer.Servidor.Criar(new[] { "--urls", "http://127.0.0.1:0", "--bucket", Bucket });
            await Servidor.StartAsync();
            Endereco = Servidor.Urls.First() + "/";
            BLLGlobal.Instance.UrlVidas = Endereco + "v0/";
            BLLGlobal.Instance.UrlTrustedServices = Endereco;
            BLLGlobal.Instance.UrlAtualizacao = Endereco;
            BLLGlobal.Instance.UrlBucket = Endereco + "bucket/";
            // Registration has to come after the URLs are set, since it calls the redirected
            // service.
            await new BLLAplicacao().BoRegistrarAplicacao();
        }

        public async Task DisposeAsync()
        {
            await Servidor.StopAsync();
            Directory.Delete(Bucket, true);
        }

        // The user's phone approves the authorization.
        public async Task Aprovar(string jti)
        {
            using (var http = new HttpClient())
                (await http.PostAsync(Endereco + "stand-in/phone/approve/" + jti, null)).EnsureSuccessStatusCode();
        }

        public async Task<INFOTokenAutorizacaoParametro> ObterToken(string cpf, INFOEnum.TIPO_AUTENTICACAO tipo = INFOEnum.TIPO_AUTENTICACAO.QRCODE, int tempoValidade = 0)
        {
            var bll = new BLLAutorizacaoUsoChave();
            var pedido = await bll.BoSolicitarAutorizacaoUsoChavePrivada(cpf, tipo, null, new INFOValidadeToken { TempoValidade = tempoValidade });
            // Approval comes before the code is requested, so the single verification call already
            // gets a code.
            await Aprovar(pedido.Item1);
            return new BLLGerenciarTokenAutorizacao().BoObterTokenAutorizacao(await bll.BoVerificarObterCodigoAutorizacao(pedido.Item1));
        }
    }
}
