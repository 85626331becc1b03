/*
 * Registers this desktop client with the remote OAuth service and keeps the client credentials it
 * issues in the BLLGlobal singleton. The POST runs synchronously inside Task.Run so the caller can
 * await it without blocking its thread.
 */
using INFO;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BLL
{
    public class BLLAplicacao
    {
        public async Task BoRegistrarAplicacao()
        {
            try
            {
                await Task.Run(() =>
                {                   
                    // BLLGlobal.Instance.UrlVidas must already hold the service base URL; the
                    // relative path below is appended to it.
                    var restClient = new RestClient(BLLGlobal.Instance.UrlVidas);
                    var request = new RestRequest("oauth/application/", Method.POST);
                    request.AddHeader("Accept", "application/json");
                    request.Parameters.Clear();
                    // The application descriptor is fixed: name, one redirect URI, contact email
                    // and comment are constants.
                    var ap = new INFOAplicacao() { Nome = ".Net VIDaaS Connect", URIs = new List<string>() { "http://www.empresa.example" }, Email = "contato@empresa.example", Comentarios = "VIDaaS Connect versão para Desktop" };
                    request.AddParameter("application/json", JsonConvert.SerializeObject(ap), ParameterType.RequestBody);               
                    var response = restClient.Execute(request);
                    // Any non-2xx status aborts with InvalidOperationException whose message is
                    // the response body parsed and re-rendered as JSON text.
                    if (!response.IsSuccessful)
                        throw new InvalidOperationException(JsonConvert.DeserializeObject(response.Content)?.ToString());
                    var apl = JsonConvert.DeserializeObject<INFOAplicacaoParametro>(response.Content);
                    // ClientId stored here is what the authorize request in BLLAutorizacaoUsoChave
                    // sends as client_id, so registration has to run first.
                    BLLGlobal.Instance.ClientId = apl.ClientId;
                    BLLGlobal.Instance.ClientSecret = apl.ClientSecret;
                });
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
}
