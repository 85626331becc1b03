/*
 * Exchanges an OAuth authorization code for tokens at the remote service, and stores, reads and
 * deletes cached authorization tokens through DALTokenAutorizacao, keyed by certificate
 * fingerprint. The exchange builds its request from the shared global client settings and either
 * returns the parsed token response or throws with the server's error body. The persistence
 * methods create a new data-access object for each call.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.IO.Compression;
using DAL;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static BLL.Wrapper.Wrapper;
using INFO;
using System.Text.Json;

namespace BLL
{
    public class BLLGerenciarTokenAutorizacao
    {
        /// <summary>
        /// Performs the authorization-code grant with PKCE: client id, secret and code verifier
        /// come from the global settings. As the OAuth code flow requires, the redirect URI must be
        /// the same one used when the code was issued.
        /// </summary>
        public INFOTokenAutorizacaoParametro BoObterTokenAutorizacao(string codigoAutorizacao)
        {
            INFOTokenAutorizacaoParametro objTokenAutorizacaoParametro = null;
            INFOTokenAutorizacao objTokenAutorizacao = new INFOTokenAutorizacao()
            {
                ClientId = BLLGlobal.Instance.ClientId,
                ClientSecret = BLLGlobal.Instance.ClientSecret,
                CodeVerifier = BLLGlobal.Instance.CodeVerifier,
                GrantType = "authorization_code",
                CodigoAutorizacao = codigoAutorizacao,
                RedirectUri = "http://www.signer.example"
            };
            RestClient restClient = new RestClient(BLLGlobal.Instance.UrlVidas);
            BLLProxy.SetProxyToRestClient(ref restClient);
            RestRequest restReq = new RestRequest("oauth/token", Method.POST);
            // RestSharp sends these GetOrPost parameters of a POST request as a form-urlencoded
            // body.
            restReq.AddParameter("Content-Type", "application/x-www-form-urlencoded");
            restReq.AddParameter("client_id", objTokenAutorizacao.ClientId);
            restReq.AddParameter("client_secret", objTokenAutorizacao.ClientSecret);
            restReq.AddParameter("code_verifier", objTokenAutorizacao.CodeVerifier);
            restReq.AddParameter("grant_type", objTokenAutorizacao.GrantType);
            restReq.AddParameter("code", objTokenAutorizacao.CodigoAutorizacao);
            restReq.AddParameter("redirect_uri", objTokenAutorizacao.RedirectUri);
            IRestResponse restResponse = restClient.Execute(restReq);
            // On failure the body is parsed as JSON and written back as text into the exception
            // message. A body that is not JSON makes the parse itself throw instead.
            if (!restResponse.IsSuccessful)
                throw new InvalidOperationException(JsonConvert.DeserializeObject(restResponse.Content)?.ToString());
            objTokenAutorizacaoParametro = JsonConvert.DeserializeObject<INFOTokenAutorizacaoParametro>(restResponse.Content);
            return objTokenAutorizacaoParametro;
        }
        /// <summary>
        /// Insere o token no banco de dados.
        /// </summary>
        /// <param name="token">O objeto do token.</param>
        /// <returns>Sucesso.</returns>
        public bool InserirTokenAutorizacao(INFOCacheAutorizacaoToken token)
        {
            // Returns the data layer's insert result; any exception is rethrown.
            bool blnSucesso = false;
            DALTokenAutorizacao objDalToken = null;
            try
            {
                objDalToken = new DALTokenAutorizacao();
                blnSucesso = objDalToken.InserirTokenAutorizacao(token);
                
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return blnSucesso;
        }
        /// <summary>
        /// Obtém o token salvo no Banco de Dados.
        /// </summary>
        /// <param name="pStrCertificateFingerprint">CertificateFingerprint</param>
        /// <returns>O Objeto de Cache</returns>
        public INFOCacheAutorizacaoToken BoObterCacheAutorizacaoToken(string pStrCertificateFingerprint)
        {
            DALTokenAutorizacao objDalToken = null;
            try
            {
                // Returns the cached token stored for the fingerprint, exactly as the data layer
                // provides it.
                objDalToken = new DALTokenAutorizacao();
                return objDalToken.ObterTokenAutorizacao(pStrCertificateFingerprint);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Deleta o Token de Autorização da aplicação.
        /// </summary>
        /// <param name="pStrCertificateFingerprint">CertificateFingerprint.</param>
        /// <returns>Sucesso.</returns>
        public bool RemoverTokenAutorizacao(string pStrCertificateFingerprint)
        {
            DALTokenAutorizacao objDalToken = null;
            try
            {
                objDalToken = new DALTokenAutorizacao();
                return objDalToken.RemoverTokenAutorizacao(pStrCertificateFingerprint);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
    }
}
