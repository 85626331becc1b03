/*
 * Starts and checks an OAuth authorization for using a private key held by the remote service.
 * BoSolicitarAutorizacaoUsoChavePrivada sends an authorize request with a PKCE challenge, decodes
 * the returned JWT, then downloads a QR code image for that token and returns the token id with
 * the image bytes. BoVerificarObterCodigoAutorizacao asks whether the authorization has been
 * granted and yields the authorization code or an empty string. Proxy settings from BLLProxy are
 * applied to both, and a proxy authentication failure is signalled back as a sentinel value
 * instead of an exception.
 */
using INFO;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BLL
{
    public class BLLAutorizacaoUsoChave
    {
        /// <summary>
        /// Returns (token id, QR PNG/image bytes) on success, ("ProxyAuthenticationRequired", empty
        /// array) when a proxy demanded credentials, or null on any other error; exceptions never
        /// escape.
        /// </summary>
        public async Task<Tuple<string,byte[]>> BoSolicitarAutorizacaoUsoChavePrivada(string cpfcnpj , INFOEnum.TIPO_AUTENTICACAO tipoAutenticacao, string certificateAlias , INFOValidadeToken validadeToken)
        {
            Tuple<string, byte[]> TokenImagemQRCode = null; 
            await Task.Run(() => {
                try
                {
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAutorizacaoUsoChave --> Método: BoSolicitarAutorizacaoUsoChavePrivada --> Preparando envio ao Endpoint.");
                    // PREPARANDO ENVIO AO ENDPOINT DE AUTORIZAÇÃO
                    var restClient = new RestClient(BLLGlobal.Instance.UrlVidas);
                    BLLProxy.SetProxyToRestClient(ref restClient);
                    var request = new RestRequest("oauth/authorize/", Method.GET);
                    // PKCE verifier: 32 random bytes base64url-encoded give a 43-character string;
                    // it is stored globally because the same value must be presented when the
                    // issued code is exchanged.
                    BLLGlobal.Instance.CodeVerifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
                    request.AddHeader("content-type", "x-www-form-urlencoded");
                    request.AddParameter("response_type", "code");
                    request.AddParameter("client_id", BLLGlobal.Instance.ClientId);
                    request.AddParameter("redirect_uri", "http://www.empresa.example");
                    request.AddParameter("state", "");
                    // Challenge is base64url(SHA-256(ASCII bytes of the verifier)), matching the
                    // S256 method declared on the next line.
                    request.AddParameter("code_challenge", Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(BLLGlobal.Instance.CodeVerifier))));
                    request.AddParameter("code_challenge_method", "S256");
                    request.AddParameter("login_hint", cpfcnpj);
                    // Scope choice: QR code authentication always asks for a single signature;
                    // otherwise a session is requested only when a non-zero validity is given,
                    // e.g. TempoValidade 3600 sends lifetime=3600 and scope=signature_session,
                    // while null or 0 sends scope=single_signature with no lifetime.
                    if (tipoAutenticacao == INFOEnum.TIPO_AUTENTICACAO.QRCODE)
                    {
                        request.AddParameter("scope", "single_signature");
                    }
                    else
                    {
                        if (validadeToken == null || validadeToken.TempoValidade == 0)
                            request.AddParameter("scope", "single_signature");
                        else
                        {
                            request.AddParameter("lifetime", Convert.ToString(validadeToken.TempoValidade));
                            request.AddParameter("scope", "signature_session");
                        }
                    }

                    var response = restClient.Execute(request);

                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAutorizacaoUsoChave --> Método: BoSolicitarAutorizacaoUsoChavePrivada --> Retorno do Endpoint " + response.Content + ".");

                    if (!response.IsSuccessful)
                    {
                        // A 407 from a configured proxy triggers one retry through the operating
                        // system proxy with the logged-on user's credentials.
                        if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            restClient.Proxy = WebRequest.GetSystemWebProxy();
                            restClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
                            response = restClient.Execute(request);
                            if (!response.IsSuccessful)
                            {
                                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                {
                                    // A second 407 becomes an exception whose message the catch
                                    // block turns into the ProxyAuthenticationRequired sentinel.
                                    throw new InvalidOperationException("ProxyAuthenticationRequired");
                                }
                            }
                            else
                            {
                                // The retry worked, so a proxy configuration flagged
                                // IsProxySistema is saved, with an encrypted random GUID as its
                                // id; the lookup below then takes the system-proxy branch.
                                var bllProxyNovo = new BLLProxy();
                                var infoProxyNovo = new INFOProxy() { IdProxy = Criptografia.Criptografia.EncryptString(Guid.NewGuid().ToString(), Criptografia.Criptografia.Key, Criptografia.Criptografia.IV), IsProxySistema = true };
                                bllProxyNovo.InserirConfiguracaoProxy(infoProxyNovo);
                            }

                        }
                        else
                            throw new InvalidOperationException(JsonConvert.DeserializeObject(response.Content)?.ToString());
                    }
                    // PREPARANDO ENVIO PARA OBTENÇÃO DO QR CODE 
                    var token = response.ResponseUri.Query.Substring(response.ResponseUri.Query.IndexOf('=') + 1);
                    // The token is everything after the first '=' in the final response URI's
                    // query, e.g. "?code=abc.def.ghi" yields "abc.def.ghi"; it is a JWT that is
                    // only decoded here to read its payload.
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var tokenDesc = tokenHandler.ReadToken(token) as JwtSecurityToken;
                    // applicationName must be present in the JWT payload, otherwise the indexer
                    // throws and the method returns null.
                    BLLGlobal.Instance.DescricaoAplicacao = tokenDesc.Payload["applicationName"].ToString();
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAutorizacaoUsoChave --> Método: BoSolicitarAutorizacaoUsoChavePrivada --> Preparando para obter o QR Code.");

                    // The QR code comes from a second service whose base URL is
                    // UrlTrustedServices, fetched with a plain HttpWebRequest rather than
                    // RestSharp, so proxy settings are applied by hand below.
                    var result = (HttpWebRequest)WebRequest.Create(BLLGlobal.Instance.UrlTrustedServices + "trusted-services/authorizations/qrcodes?token=" + token);
                    result.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    var bllProxy = new BLLProxy();
                    // With no saved proxy configuration the request uses the framework's default
                    // proxy behaviour.
                    var infoProxy = bllProxy.BuscarConfiguracaoProxy();
                    if (infoProxy != null)
                    {

                        if (infoProxy.IsProxySistema)
                        {
                            // Se vai utilizar o Proxy do Sistema Operacional 
                            result.Proxy = WebRequest.GetSystemWebProxy();
                            // Saved user and password are stored encrypted and decrypted with the
                            // shared key and IV; if either is empty the current network
                            // credentials are used instead.
                            if (!string.IsNullOrEmpty(infoProxy.Usuario) && !string.IsNullOrEmpty(infoProxy.Senha))
                                result.Proxy.Credentials = new NetworkCredential(Criptografia.Criptografia.DecryptString(infoProxy.Usuario, Criptografia.Criptografia.Key, Criptografia.Criptografia.IV), Criptografia.Criptografia.DecryptString(infoProxy.Senha, Criptografia.Criptografia.Key, Criptografia.Criptografia.IV));
                            else
                                result.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        else if (infoProxy.IsProxyManual)
                        {
                            // Se vai utilizar o Proxy Manual
                            var proxyObject = new WebProxy(infoProxy.HTTP.Replace("http://", ""), int.Parse(infoProxy.Porta));
                            // Manual proxy credentials are set only when authentication is enabled
                            // and a user is stored; the password is decrypted as stored, even if
                            // empty.
                            if (infoProxy.IsAutenticacaoProxy)
                            {
                                if (!string.IsNullOrEmpty(infoProxy.Usuario))
                                {
                                    proxyObject.Credentials = new NetworkCredential(Criptografia.Criptografia.DecryptString(infoProxy.Usuario, Criptografia.Criptografia.Key, Criptografia.Criptografia.IV), Criptografia.Criptografia.DecryptString(infoProxy.Senha, Criptografia.Criptografia.Key, Criptografia.Criptografia.IV));
                                }
                            }
                            if (infoProxy.NaoUtilizarProxyEnderecos != null)
                            {
                                // Bypass list is ';'-separated with blanks trimmed and empty
                                // entries dropped, e.g. "a.local; ;b.local" adds "a.local" and
                                // "b.local".
                                foreach (var endereco in infoProxy.NaoUtilizarProxyEnderecos.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                                    proxyObject.BypassArrayList.Add(endereco);
                                }
                            }
                            result.Proxy = proxyObject;
                            // The 20-second timeout applies only in the manual-proxy branch; a
                            // non-numeric Porta makes int.Parse throw and the method return null.
                            result.Timeout = 20000;
                        }
                    }

                    using (var httpResp = result.GetResponse())
                    {
                        using (Stream stream = httpResp.GetResponseStream())
                        {
                            using (StreamReader oRead = new StreamReader(stream))
                            using (MemoryStream oMem = new MemoryStream())
                            {
                                // Copies the response body in 512-byte chunks into memory; the
                                // StreamReader is used only for its BaseStream, so no text
                                // decoding happens.
                                Byte[] buf = new Byte[512];
                                int read = 0;
                                while ((read = oRead.BaseStream.Read(buf, 0, buf.Length)) > 0)
                                    oMem.Write(buf, 0, read);

                                // Item1 is the JWT id (jti claim) that identifies this
                                // authorization; Item2 is the raw image payload.
                                TokenImagemQRCode = new Tuple<string, byte[]>(tokenDesc.Id, oMem.ToArray());
                            }
                        }
                    }

                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAutorizacaoUsoChave --> Método: BoSolicitarAutorizacaoUsoChavePrivada --> QR Code obtido com sucesso.");
                }
                catch (Exception ex)
                {
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Error(" Classe:  BLLAutorizacaoUsoChave --> Método: BoSolicitarAutorizacaoUsoChavePrivada --> Erro: " + ex.Message);
                    // Matches both the explicit message and framework messages such as "(407)
                    // Proxy Authentication Required.", which becomes
                    // "(407)proxyauthenticationrequired." after removing spaces and lowercasing.
                    if (ex.Message == "ProxyAuthenticationRequired" || ex.Message.Replace(" ", "").ToLower().Contains("authenticationrequired"))
                        TokenImagemQRCode = new Tuple<string, byte[]>("ProxyAuthenticationRequired", new byte[] { });
                    else
                        TokenImagemQRCode = null;
                    
                }
            });

            return TokenImagemQRCode;
        }

        /// <summary>
        /// Asks the trusted-services endpoint whether the authorization behind code has been
        /// granted; returns the authorization code, or an empty string when it has not or when
        /// anything fails.
        /// </summary>
        public async Task<string> BoVerificarObterCodigoAutorizacao(string code)
        {
            string codigoAutorizacao = string.Empty;
            await Task.Run(() => {
                try
                {
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAutorizacaoUsoChave --> Método: BoVerificarObterCodigoAutorizacao --> Preparando para verificar se o acesso já foi autorizado.");
                    var restClient = new RestClient(BLLGlobal.Instance.UrlTrustedServices);
                    BLLProxy.SetProxyToRestClient(ref restClient);
                    var request = new RestRequest("trusted-services/authentications/", Method.GET);
                    request.AddHeader("content-type", "x-www-form-urlencoded");
                    request.AddParameter("code", code);
                    var response = restClient.Execute(request);
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAutorizacaoUsoChave --> Método: BoVerificarObterCodigoAutorizacao --> Retorno do Endpoint " + response.Content + ".");
                    // Only HTTP 200 counts as granted; every other status, including other 2xx
                    // codes, yields an empty string.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var result = JsonConvert.DeserializeObject<INFOCodigoAutorizacaoParametro>(response.Content);
                        codigoAutorizacao = result.CodigoAutorizacao;
                        if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                            BLLGlobal.LOG.Info(" Classe:  BLLAutorizacaoUsoChave --> Método: BoVerificarObterCodigoAutorizacao --> DeserializeObject<INFOCodigoAutorizacaoParametro>: " + response.Content + ".");
                    }
                    else
                    {
                        codigoAutorizacao = "";
                    }
                }
                catch (Exception ex)
                {
                    // Errors are swallowed and logged only with detailed logging on, so a caller
                    // sees the same empty string as for a pending authorization.
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                        BLLGlobal.LOG.Info(" Classe:  BLLAutorizacaoUsoChave --> Método: BoVerificarObterCodigoAutorizacao --> Erro: " + ex.Message + ".");
                }
                return;
            });
            return codigoAutorizacao;
            
        }



    }
}
