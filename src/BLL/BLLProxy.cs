/*
 * Applies the single stored proxy setting, read through DALProxy, to a RestSharp client. The
 * setting selects the system proxy, a manual host and port with optional credentials and a bypass
 * list, or no proxy. The stored user and password are decrypted with Criptografia's fixed key and
 * IV.
 */
using DAL;
using INFO;
using RestSharp;
using System;
using System.Net;

namespace BLL
{
    public class BLLProxy
    {
        /// <summary>
        /// Aplica ao cliente REST o proxy configurado na aplicação; sem configuração, nenhum proxy.
        /// </summary>
        public static void SetProxyToRestClient(ref RestClient restClient)
        {
            var infoProxy = new BLLProxy().BuscarConfiguracaoProxy();
            // With no stored row the client's proxy is left as it was.
            if (infoProxy == null)
                return;
            // The branches are exclusive, so when both flags are set the system proxy wins.
            if (infoProxy.IsProxySistema)
            {
                restClient.Proxy = WebRequest.GetSystemWebProxy();
                // Empty stored credentials fall back to the process's default network credentials.
                restClient.Proxy.Credentials = ObterCredenciais(infoProxy) ?? CredentialCache.DefaultNetworkCredentials;
            }
            else if (infoProxy.IsProxyManual)
            {
                var proxyObject = new WebProxy(infoProxy.HTTP.Replace("http://", ""), int.Parse(infoProxy.Porta));
                if (infoProxy.IsAutenticacaoProxy)
                    proxyObject.Credentials = ObterCredenciais(infoProxy);
                if (infoProxy.NaoUtilizarProxyEnderecos != null)
                    proxyObject.BypassList = infoProxy.NaoUtilizarProxyEnderecos.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                restClient.Proxy = proxyObject;
                // The timeout is set only for a manual proxy.
                restClient.Timeout = 20000;
            }
        }

        /// <summary>
        /// Returns null unless both the user and the password are non-empty; the two values are
        /// decrypted separately.
        /// </summary>
        private static NetworkCredential ObterCredenciais(INFOProxy infoProxy)
        {
            if (string.IsNullOrEmpty(infoProxy.Usuario) || string.IsNullOrEmpty(infoProxy.Senha))
                return null;
            return new NetworkCredential(Criptografia.Criptografia.DecryptString(infoProxy.Usuario, Criptografia.Criptografia.Key, Criptografia.Criptografia.IV), Criptografia.Criptografia.DecryptString(infoProxy.Senha, Criptografia.Criptografia.Key, Criptografia.Criptografia.IV));
        }

        public INFOProxy BuscarConfiguracaoProxy()
        {
            return new DALProxy().BuscarConfiguracaoProxy();
        }

        public bool InserirConfiguracaoProxy(INFOProxy infoProxy)
        {
            return new DALProxy().InserirConfiguracaoProxy(infoProxy);
        }
    }
}
