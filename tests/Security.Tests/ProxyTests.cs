/*
 * Checks that a REST client gets no proxy when the database has no proxy configuration, and a
 * WebProxy once a manual proxy record is saved. That proxy carries the stored address and port,
 * the decrypted credentials and the bypass list. The shared database path is swapped for a fresh
 * database and restored in finally, so other tests keep their own.
 */
using BLL;
using INFO;
using RestSharp;
using System;
using System.Net;
using Xunit;

namespace Security.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void ProxyManualGuardadoEAplicadoAoClienteESemConfiguracaoNenhum()
        {
            var bancoDosTestes = DAL.DALConexao.CaminhoBanco;
            DAL.DALConexao.CaminhoBanco = Ambiente.NovoBanco();
            try
            {
                var cliente = new RestClient("http://localhost/");
                BLLProxy.SetProxyToRestClient(ref cliente);
                Assert.Null(cliente.Proxy);

                // Id, user and password are saved encrypted, while the asserts below expect the
                // plain values back on the proxy.
                Func<string, string> cifrar = t => Criptografia.Criptografia.EncryptString(t, Criptografia.Criptografia.Key, Criptografia.Criptografia.IV);
                new BLLProxy().InserirConfiguracaoProxy(new INFOProxy
                {
                    IdProxy = cifrar(Guid.NewGuid().ToString()), IsProxyManual = true, HTTP = "http://proxy.empresa.example", Porta = "3128",
                    IsAutenticacaoProxy = true, Usuario = cifrar("usuario"), Senha = cifrar("senha"), NaoUtilizarProxyEnderecos = "intranet.empresa.example"
                });
                // The same client is applied again after the insert, this time with a saved record
                // to read.
                BLLProxy.SetProxyToRestClient(ref cliente);

                var proxy = Assert.IsType<WebProxy>(cliente.Proxy);
                Assert.Equal(new Uri("http://proxy.empresa.example:3128/"), proxy.Address);
                var credencial = proxy.Credentials.GetCredential(proxy.Address, "Basic");
                Assert.Equal("usuario", credencial.UserName);
                Assert.Equal("senha", credencial.Password);
                // Only the host listed in NaoUtilizarProxyEnderecos skips the proxy, and any other
                // host still goes through it.
                Assert.True(proxy.IsBypassed(new Uri("http://intranet.empresa.example/")));
                Assert.False(proxy.IsBypassed(new Uri("http://outro.example/")));
            }
            finally
            {
                DAL.DALConexao.CaminhoBanco = bancoDosTestes;
            }
        }
    }
}
