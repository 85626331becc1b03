/*
 * Signs one hash remotely using a certificate kept by the remote service. Assinar picks one of two
 * endpoints from the action code sent over the named pipe. Each call builds a request with the
 * bearer token from BLLGlobal and a single hash entry. The service's JSON answer comes back as an
 * INFOAssinaturaParametro, or null when the service rejects the request. All work runs inside
 * Task.Run around RestSharp's synchronous Execute.
 */
using INFO;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace BLL
{
    public class BLLAssinarDados
    {
        /// <summary>
        /// Dispatcher: returns the result of the matching signing variant, or null when
        /// ACAONamedPipe is neither signing action (no request is sent then).
        /// </summary>
        public async Task<INFOAssinaturaParametro> Assinar(INFONamedPipe objInfoNamedPipe, string alias_certificate)
        {
            INFOAssinaturaParametro objAssinaturaDigitalRetorno = null;
            if (objInfoNamedPipe.ACAONamedPipe == (int)ACAO_NAMED_PIPE.ASSINATURA_COM_CRYPTOALG)
            {
                objAssinaturaDigitalRetorno = await AssinarComCryptoAlg(objInfoNamedPipe , alias_certificate);
            }
            else if(objInfoNamedPipe.ACAONamedPipe == (int)ACAO_NAMED_PIPE.ASSINATURA_SEM_CRYPTOALG)
            {
                objAssinaturaDigitalRetorno = await AssinarSemCryptoAlg(objInfoNamedPipe , alias_certificate);
            }
            return objAssinaturaDigitalRetorno;
        }

        /// <summary>
        /// Variant that forwards the caller's HashAlgorithm, so the service is told which digest
        /// produced the hash; posts to oauth/signature/.
        /// </summary>
        public async Task<INFOAssinaturaParametro> AssinarComCryptoAlg(INFONamedPipe objInfoNamedPipe , string alias_certificate)
        {
            INFOAssinaturaParametro objAssinaturaDigitalRetorno = null;
            try
            {
                await Task.Run(() =>
                {
                    // Detailed logging is on only when GravaLogCompleto is exactly "Y" (ordinal,
                    // case-sensitive), e.g. "y" disables it.
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAssinarDados() --> Pré envio ao PSC para Assinatura. Alias: " + objInfoNamedPipe.Alias + " Hash: " + objInfoNamedPipe.ValorBase64);
                    var restClient = new RestClient(BLLGlobal.Instance.UrlVidas);
                    BLLProxy.SetProxyToRestClient(ref restClient);
                    var request = new RestRequest("oauth/signature/", Method.POST);
                    request.AddHeader("Accept", "application/json");
                    request.AddHeader("Content-type", "application/json");
                    // TokenAcesso must hold a valid access token before this call; it is sent as
                    // "Bearer <token>" on every request from this client.
                    restClient.AddDefaultHeader("Authorization", string.Format("{0} {1}", "Bearer", BLLGlobal.Instance.TokenAcesso));
                    var hash = new INFOHash();
                    hash.ListaHashes = new List<INFOAssinaturaDigital>();
                    // Exactly one hash per request; ID is a fresh GUID per call, so two identical
                    // hashes still get distinct IDs.
                    var hashAssinatura = new INFOAssinaturaDigital() { Alias = objInfoNamedPipe.Alias, Hash = objInfoNamedPipe.ValorBase64, PaddingMethod = objInfoNamedPipe.PaddingMethod, HashAlgorithm = objInfoNamedPipe.HashAlgorithm, SignatureFormat = objInfoNamedPipe.SignatureFormat , ID = Guid.NewGuid().ToString() };
                    hash.CertificateAlias = alias_certificate;
                    hash.ListaHashes.Add(hashAssinatura);
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAssinarDados() --> JSON enviado ao PSC: " + JsonConvert.SerializeObject(hash, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                    // NullValueHandling.Ignore drops null properties from the body, e.g. a null
                    // PaddingMethod or HashAlgorithm is omitted rather than sent as null.
                    request.AddParameter("text/json", JsonConvert.SerializeObject(hash, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), ParameterType.RequestBody);
                    var response = restClient.Execute(request);
                    // On failure the stored authorization token tied to this certificate's
                    // fingerprint is removed; an empty fingerprint means none was found and
                    // nothing is removed.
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
                            BLLGlobal.LOG.Info(" Classe:  BLLAssinarDados() --> JSON retornado do PSC: " + response.Content);
                        // Failures are reported as a null result, not an exception; only transport
                        // or parsing errors reach the catch block.
                        objAssinaturaDigitalRetorno = null;
                    }
                    else
                    {
                        if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                            BLLGlobal.LOG.Info(" Classe:  BLLAssinarDados() --> JSON retornado do PSC: " + response.Content);
                        // The raw response text is kept alongside the parsed fields in
                        // JsonRetornoAPI so callers can forward the service's exact JSON.
                        objAssinaturaDigitalRetorno = JsonConvert.DeserializeObject<INFOAssinaturaParametro>(response.Content);
                        objAssinaturaDigitalRetorno.JsonRetornoAPI = response.Content;
                    }
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return objAssinaturaDigitalRetorno;
        }

        /// <summary>
        /// Variant for data that must not be hashed again by the service: HashAlgorithm is left out
        /// of the entry and a different endpoint is used.
        /// </summary>
        public async Task<INFOAssinaturaParametro> AssinarSemCryptoAlg(INFONamedPipe objInfoNamedPipe , string alias_certificate)
        {
            INFOAssinaturaParametro objAssinaturaDigitalRetorno = null;
            try
            {
                await Task.Run(() =>
                {
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAssinarDados() --> Pré envio ao PSC para Assinatura. Alias: " + objInfoNamedPipe.Alias + " Hash: " + objInfoNamedPipe.ValorBase64);
                    var restClient = new RestClient(BLLGlobal.Instance.UrlVidas);
                    BLLProxy.SetProxyToRestClient(ref restClient);
                    var request = new RestRequest("oauth/signature-without-hashing-cryptographic-alg/", Method.POST);
                    request.AddHeader("Accept", "application/json");
                    request.AddHeader("Content-type", "application/json");
                    restClient.AddDefaultHeader("Authorization", string.Format("{0} {1}", "Bearer", BLLGlobal.Instance.TokenAcesso));
                    var hash = new INFOHash();
                    hash.ListaHashes = new List<INFOAssinaturaDigital>();
                    // Same entry as the other variant minus HashAlgorithm; with
                    // NullValueHandling.Ignore the field is absent from the JSON.
                    var hashAssinatura = new INFOAssinaturaDigital() { Alias = objInfoNamedPipe.Alias, Hash = objInfoNamedPipe.ValorBase64, PaddingMethod = objInfoNamedPipe.PaddingMethod , SignatureFormat = objInfoNamedPipe.SignatureFormat , ID = Guid.NewGuid().ToString() };
                    hash.CertificateAlias = alias_certificate;
                    hash.ListaHashes.Add(hashAssinatura);
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAssinarDados() --> JSON enviado ao PSC: " + JsonConvert.SerializeObject(hash, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                    request.AddParameter("text/json", JsonConvert.SerializeObject(hash, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), ParameterType.RequestBody);
                    var response = restClient.Execute(request);
                    // Unlike the other variant, a failed call here leaves the stored authorization
                    // token in place and just returns null.
                    if (!response.IsSuccessful)
                    {
                        if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                            BLLGlobal.LOG.Info(" Classe:  BLLAssinarDados() --> JSON retornado do PSC: " + response.Content);
                        objAssinaturaDigitalRetorno = null;
                    }
                    else
                    {
                        if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                            BLLGlobal.LOG.Info(" Classe:  BLLAssinarDados() --> JSON retornado do PSC: " + response.Content);
                        objAssinaturaDigitalRetorno = JsonConvert.DeserializeObject<INFOAssinaturaParametro>(response.Content);
                        objAssinaturaDigitalRetorno.JsonRetornoAPI = response.Content;
                    }
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return objAssinaturaDigitalRetorno;
        }

    }
}
