/*
 * Encrypts caller data remotely with a certificate kept by the remote service. EncryptDecrypt
 * checks the named-pipe action and, only for ENCRYPT, posts the base64 data and certificate alias
 * with the bearer token from BLLGlobal. The JSON reply is returned as INFOEncryptParametro, or
 * null when the action is not handled or the service rejects the request.
 */
using INFO;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Net;
using System.Threading.Tasks;

namespace BLL
{
    public class BLLEncryptDecrypt
    {
        /// <summary>
        /// Any action value other than ENCRYPT returns null without contacting the service.
        /// </summary>
        public async Task<INFOEncryptParametro> EncryptDecrypt(INFONamedPipe objInfoNamedPipe, string alias_certificate)
        {
            INFOEncryptParametro objEncryptDecryptRetorno = null;
            if (objInfoNamedPipe.ACAONamedPipe == (int)ACAO_NAMED_PIPE.ENCRYPT)
            {
                objEncryptDecryptRetorno = await Encrypt(objInfoNamedPipe, alias_certificate);
            }
            return objEncryptDecryptRetorno;
        }

        /// <summary>
        /// Runs the blocking RestSharp call inside Task.Run; the result is written to a captured
        /// local and returned after the await completes.
        /// </summary>
        private async Task<INFOEncryptParametro> Encrypt(INFONamedPipe objInfoNamedPipe, string alias_certificate)
        {
            INFOEncryptParametro objEncryptRetorno = null;
            try
            {
                await Task.Run(() =>
                {
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLEncrypt() --> Pré envio ao PSC para Encrypt. Alias: " + objInfoNamedPipe.Alias + " Dados: " + objInfoNamedPipe.ValorBase64);

                    var restClient = new RestClient(BLLGlobal.Instance.UrlVidas);
                    BLLProxy.SetProxyToRestClient(ref restClient);
                    var request = new RestRequest("oauth/encrypt/", Method.POST);
                    request.AddHeader("Accept", "application/json");
                    request.AddHeader("Content-type", "application/json");
                    // TokenAcesso must already hold the access token; it travels as "Bearer
                    // <token>".
                    restClient.AddDefaultHeader("Authorization", string.Format("{0} {1}", "Bearer", BLLGlobal.Instance.TokenAcesso));
                    var objEncrypt = new INFOEncrypt();
                    objEncrypt.CertificateAlias = alias_certificate;
                    // ValorBase64 is passed through unchanged, so it must already be base64 text.
                    objEncrypt.Data = objInfoNamedPipe.ValorBase64;
                    
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLEncrypt() --> JSON enviado ao PSC: " + JsonConvert.SerializeObject(objEncrypt, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                    // Null properties are left out of the JSON body, so an unset alias is omitted
                    // rather than sent as null.
                    request.AddParameter("text/json", JsonConvert.SerializeObject(objEncrypt, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), ParameterType.RequestBody);
                    var response = restClient.Execute(request);
                    // A rejected request removes the stored authorization token tied to the
                    // certificate's fingerprint (when one is found) and returns null instead of
                    // throwing.
                    if (!response.IsSuccessful)
                    {
                        var bllGerenciarCertificado = new BLLGerenciarCertificado();
                        var strCertificateFingerprint = bllGerenciarCertificado.ObterCerticatefingerprintDoAlias(alias_certificate);
                        if (strCertificateFingerprint != string.Empty)
                        {
                            var bllGerenciarTokenAutorizacao = new BLLGerenciarTokenAutorizacao();
                            bllGerenciarTokenAutorizacao.RemoverTokenAutorizacao(strCertificateFingerprint);
                        }
                        if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                            BLLGlobal.LOG.Info(" Classe:  BLLEncrypt() --> JSON retornado do PSC: " + response.Content);
                        objEncryptRetorno = null;
                    }
                    else
                    {
                        if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                            BLLGlobal.LOG.Info(" Classe:  BLLEncrypt() --> JSON retornado do PSC: " + response.Content);
                        // The parsed result also carries the untouched response text in
                        // JsonRetornoAPI for callers that relay the service's JSON.
                        objEncryptRetorno = JsonConvert.DeserializeObject<INFOEncryptParametro>(response.Content);
                        objEncryptRetorno.JsonRetornoAPI = response.Content;
                    }
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return objEncryptRetorno;
        }


    }
}
