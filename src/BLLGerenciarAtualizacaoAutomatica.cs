/*
 * Handles automatic program updates along two paths. One path reads the newest zip package, either
 * from a fixed local folder or from the first record of a database store, and reports its version,
 * optionally with the package bytes as Base64. The other path downloads a JSON configuration and a
 * package from a remote bucket over HTTP, checks the package's SHA-512 hash, writes it to an
 * "atualizacao" folder under the application base directory, extracts it there and starts the
 * updater executable it contains. Those disk steps share that folder, so the write must come
 * before extraction and extraction before launching the updater. Registering or removing a
 * published version is done through REST calls to the update URL.
 */
using INFO;
using log4net;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BLL
{
    /// <summary>
    /// Holds no fields; every method builds its own REST clients or data-access object, so any
    /// instance can serve any call.
    /// </summary>
    public class BLLGerenciarAtualizacaoAutomatica : Interfaces.IBLLGerenciarAtualizacaoAutomatica
    {
        /// <summary>
        /// Picks the file in C:\temp\atualizacao with the newest LastWriteTime and reads its
        /// version from the file name. The update is always flagged mandatory, and the package
        /// bytes are attached only when that version differs from the caller's. Throws when the
        /// folder is missing or pStrVersao is null.
        /// </summary>
        public INFOAtualizacao ObterUltimaVersaoServer(string pStrVersao)
        {
            INFOAtualizacao objInfoAtualizacao = null;

            DirectoryInfo dir;
            string stUltimaVersaoLocal;
            string stNomeArquivo;
            string stVersaoArquivo;

            try
            {
                if (!Directory.Exists(@"C:\temp\atualizacao\"))
                {
                    throw new Exception("Diretório de atualização não encontrado.");
                }
                else
                {
                    if (pStrVersao == null)
                        throw new Exception("Versão não pode ser nulo.");

                    dir = new DirectoryInfo(@"C:\temp\atualizacao\");

                    // First() throws InvalidOperationException when the folder holds no files, and
                    // the catch below rethrows it.
                    stUltimaVersaoLocal = dir.GetFiles().OrderByDescending(f => f.LastWriteTime).First().FullName;
                    stNomeArquivo = dir.GetFiles().OrderByDescending(f => f.LastWriteTime).First().Name;

                    // Example: "app_versao_1_2_3.zip" is cut from "versao_" to give
                    // "versao_1_2_3.zip", then stripped to "1_2_3" and dotted to "1.2.3". A name
                    // without "versao_" makes IndexOf return -1, and Substring then throws
                    // ArgumentOutOfRangeException.
                    stVersaoArquivo = stNomeArquivo.Substring(stNomeArquivo.IndexOf("versao_")).Replace("versao_", "").Replace(".zip", "").Replace("_", ".");

                    objInfoAtualizacao = new INFOAtualizacao();
                    objInfoAtualizacao.IsAtualizacaoObrigatoria = true;

                    objInfoAtualizacao.Versao = stNomeArquivo.Substring(stNomeArquivo.IndexOf("versao_")).Replace("versao_", "").Replace(".zip", "").Replace("_", ".");

                    // The check is an exact string comparison, not an older/newer test. "1.2.3"
                    // against "1.2.03" counts as different, so the whole package is read and sent.
                    if (!stVersaoArquivo.Equals(pStrVersao))
                    {
                        objInfoAtualizacao.ArquivoAtualizacaoBase64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(stUltimaVersaoLocal));
                    }
                    else
                    {
                        objInfoAtualizacao.ArquivoAtualizacaoBase64 = null;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return objInfoAtualizacao;
        }

        /// <summary>
        /// Returns the first stored update record as it is, with no version comparison. When the
        /// listing is empty, the result is null.
        /// </summary>
        public INFOAtualizacao ObterUltimaVersaoBaseLocalServer(string pStrVersao)
        {
            INFOAtualizacao objInfoAtualizacao = null;
            DAL.DALAtualizacaoAutomatica objDalAtualizacao = null;

            try
            {
                objDalAtualizacao = new DAL.DALAtualizacaoAutomatica();
                objInfoAtualizacao = objDalAtualizacao.ListarAtualizacao().FirstOrDefault();
            }
            catch (Exception e)
            {
                throw e;
            }

            return objInfoAtualizacao;
        }

        /// <summary>
        /// Selects the file and derives the version the same way as ObterUltimaVersaoServer, but
        /// never reads the package. It only reports the version and whether it exactly matches
        /// pStrVersao, and it marks the update as not mandatory.
        /// </summary>
        public INFOAtualizacao VerificarUltimaVersaoServer(string pStrVersao)
        {
            INFOAtualizacao objInfoAtualizacao = null;

            DirectoryInfo dir;
            string stUltimaVersaoLocal;
            string stNomeArquivo;
            string stVersaoArquivo;

            try
            {
                objInfoAtualizacao = new INFOAtualizacao();
                if (!Directory.Exists(@"C:\temp\atualizacao\"))
                {
                    throw new Exception("Diretório de atualização não encontrado.");
                }
                else
                {
                    if (pStrVersao == null)
                        throw new Exception("Versão não pode ser nulo.");

                    dir = new DirectoryInfo(@"C:\temp\atualizacao\");

                    stUltimaVersaoLocal = dir.GetFiles().OrderByDescending(f => f.LastWriteTime).First().FullName;
                    stNomeArquivo = dir.GetFiles().OrderByDescending(f => f.LastWriteTime).First().Name;

                    stVersaoArquivo = stNomeArquivo.Substring(stNomeArquivo.IndexOf("versao_")).Replace("versao_", "").Replace(".zip", "").Replace("_", ".");

                    objInfoAtualizacao.Versao = stVersaoArquivo;
                    objInfoAtualizacao.IsAtualizacaoObrigatoria = false;

                    if (stVersaoArquivo.Equals(pStrVersao))
                    {
                        objInfoAtualizacao.IsUltimaVersao = true;
                    }
                    else
                    {
                        objInfoAtualizacao.IsUltimaVersao = false;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return objInfoAtualizacao;
        }

        /// <summary>
        /// Reads the first stored record, blanks its package content so only metadata goes back,
        /// and sets IsUltimaVersao by exact comparison with pStrVersao. With the default ""
        /// argument, any stored non-empty version yields false.
        /// </summary>
        public INFOAtualizacao VerificarUltimaVersaoBaseLocalServer(string pStrVersao = "")
        {
            INFOAtualizacao objInfoAtualizacao = null;
            DAL.DALAtualizacaoAutomatica objDalAtualizacao = null;

            try
            {
                objDalAtualizacao = new DAL.DALAtualizacaoAutomatica();
                var lstRetAtualizacao = objDalAtualizacao.ListarAtualizacao();

                // A null listing and an empty listing are reported with different messages. Null
                // is handled here, and an empty listing reaches the else branch below.
                if (lstRetAtualizacao == null)
                {
                    throw new Exception("Não foi possível obter um registro para verificação da versão. : ");
                }

                objInfoAtualizacao = lstRetAtualizacao.FirstOrDefault();

                if (objInfoAtualizacao != null)
                {
                    // The package content is set to an empty string rather than null.
                    objInfoAtualizacao.ArquivoAtualizacaoBase64 = "";
                    // A stored record whose Versao is null throws NullReferenceException here.
                    if (objInfoAtualizacao.Versao.Equals(pStrVersao))
                    {
                        objInfoAtualizacao.IsUltimaVersao = true;
                    }
                    else
                    {
                        objInfoAtualizacao.IsUltimaVersao = false;
                    }
                }
                else
                {
                    throw new Exception("Não foram encontradas versões para atualização");
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return objInfoAtualizacao;
        }

        /// <summary>
        /// Downloads fileName from the bucket, checks its SHA-512 digest against hash_file and
        /// returns the bytes as Base64. Every failure, including an empty download, a hash mismatch
        /// or a null hash_file, is only logged, and the method returns null. Callers must test for
        /// null instead of catching.
        /// </summary>
        public INFOAtualizacao ObterUltimaVersaoCliente(string fileName, string hash_file)
        {
            INFOAtualizacao objInfoAtualizacao = null;

            try
            {
                // The resource path is UrlBucket followed by fileName, resolved against the
                // client's base URL UrlAtualizacao.
                var request = new RestRequest($"{BLLGlobal.Instance.UrlBucket}{fileName}", Method.GET);

                if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y")) BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Request - {1}{2}"
                    , MethodBase.GetCurrentMethod().DeclaringType
                    , BLLGlobal.Instance.UrlBucket, fileName));

                var client = new RestClient(BLLGlobal.Instance.UrlAtualizacao);

                // The proxy is applied before any request is sent. Passing by ref lets the helper
                // assign a different client instance, so client is read again afterwards.
                BLLProxy.SetProxyToRestClient(ref client);

                // Detailed logging happens only when GravaLogCompleto is exactly "Y"; the
                // comparison is case-sensitive.
                if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                {
                    if (client.Proxy != null)
                    {
                        BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Proxy - {1}"
                            , MethodBase.GetCurrentMethod().DeclaringType
                            , client.Proxy.ToString()));
                    }
                    else
                    {
                        BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Sem Proxy "
                            , MethodBase.GetCurrentMethod().DeclaringType));
                    }
                }

                var response = client.DownloadData(request);

                // An empty body is treated as a failed download. The exception thrown here goes to
                // the catch below, which returns null.
                if (response.Length == 0)
                {
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y")) BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Error in Execute Request - {1}{2}"
                        , MethodBase.GetCurrentMethod().DeclaringType, BLLGlobal.Instance.UrlBucket, fileName));

                    throw new InvalidOperationException();
                }

                var sha = new SHA512Managed();

                var checksum = sha.ComputeHash(response);

                // BitConverter renders the 64-byte digest as uppercase hyphenated pairs, such as
                // "0A-1B-…", and removing the hyphens leaves 128 hex characters. The expected
                // value is uppercased, so lowercase hex in hash_file still matches.
                if (hash_file.ToUpper().CompareTo(BitConverter.ToString(checksum).Replace("-", "")) != 0)
                {
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y")) BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Error - hash of the files are different"
                                                  , MethodBase.GetCurrentMethod().DeclaringType));

                    throw new InvalidOperationException("hash of the files are different");
                }

                objInfoAtualizacao = new INFOAtualizacao();
                objInfoAtualizacao.ArquivoAtualizacaoBase64 = System.Convert.ToBase64String(response, 0, response.Length);
            }
            catch (Exception e)
            {
                // Errors are always logged, whatever the GravaLogCompleto setting, and are not
                // rethrown.
                BLLGlobal.LOG.Error(" Classe:  BLLGerenciarAtualizacaoAutomatica() || Método:  ObterUltimaVersaoCliente() -->  " + e.Message);
            }

            return objInfoAtualizacao;
        }
        /// <summary>
        /// Fetches the fixed file update_configuration.json from the bucket path and deserializes
        /// it. Returns null after logging if the request fails, the JSON is malformed or the body
        /// is the literal null.
        /// </summary>
        public AtualizacaoFromBucket VerificarUltimaVersaoCliente(string fileName)
        {
            AtualizacaoFromBucket atualizacaoFromBucket = null;
            try
            {
                var client = new RestClient(BLLGlobal.Instance.UrlAtualizacao);
                var request = new RestRequest(BLLGlobal.Instance.UrlBucket + "update_configuration.json", Method.GET);

                if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y")) BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Request - {1}update_configuration.json"
                    , MethodBase.GetCurrentMethod().DeclaringType, BLLGlobal.Instance.UrlBucket));

                BLLProxy.SetProxyToRestClient(ref client);

                if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y"))
                {
                    if (client.Proxy != null)
                    {
                        BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Proxy - {1}"
                            , MethodBase.GetCurrentMethod().DeclaringType
                            , client.Proxy.ToString()));
                    }
                    else
                    {
                        BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Sem Proxy "
                            , MethodBase.GetCurrentMethod().DeclaringType));
                    }
                }

                var response = client.Execute(request);

                // IsSuccessful is false for non-2xx statuses and for transport errors. The
                // response body becomes the exception message that ends up in the error log.
                if (!response.IsSuccessful)
                {
                    if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y")) BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Error in Execute Request - {1}update_configuration.json"
                        , MethodBase.GetCurrentMethod().DeclaringType, BLLGlobal.Instance.UrlBucket));

                    throw new InvalidOperationException(response.Content);
                }

                if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y")) BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Config file - {1}"
                    , MethodBase.GetCurrentMethod().DeclaringType
                     , response.Content));

                atualizacaoFromBucket = JsonConvert.DeserializeObject<AtualizacaoFromBucket>(response.Content);

                if (BLLGlobal.Instance.GravaLogCompleto.Equals("Y")) BLLGlobal.LOG.Info(string.Format(" Classe:  BLLGerenciarAtualizacaoAutomatica --> Método: {0} --> Response OK"
                    , MethodBase.GetCurrentMethod().DeclaringType));
            }
            catch (Exception e)
            {
                BLLGlobal.LOG.Error(" Classe:  BLLGerenciarAtualizacaoAutomatica() || Método:  VerificarUltimaVersaoCliente() -->  " + e.Message);
            }

            return atualizacaoFromBucket;
        }
        /// <summary>
        /// Deletes any existing "atualizacao" folder under the base directory, along with
        /// everything in it, then recreates it empty and writes the decoded package there as
        /// atualizacao.zip. A null or invalid Base64 string makes FromBase64String throw, after the
        /// folder has already been emptied.
        /// </summary>
        public void GravarArquivoAtualizacaoDisco(INFOAtualizacao objInfoAtualizacao)
        {
            try
            {
                if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "atualizacao"))
                {
                    Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "atualizacao", true);
                    // The 100 ms pauses separate the recursive delete, the re-creation and the
                    // file write.
                    Thread.Sleep(100);
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "atualizacao");
                }
                else
                {
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "atualizacao");
                }
                Thread.Sleep(100);
                System.IO.File.WriteAllBytes(AppDomain.CurrentDomain.BaseDirectory + "atualizacao\\atualizacao.zip", Convert.FromBase64String(objInfoAtualizacao.ArquivoAtualizacaoBase64));
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Replaces the stored package by removing all records and then inserting the new one, and
        /// turns either false result into an exception. Because removal runs first, a failed insert
        /// leaves the store already cleared.
        /// </summary>
        public bool GravarArquivoAtualizaoBaseLocal(INFOAtualizacao objInfoAtualizacao)
        {
            bool blnRetorno = false;
            DAL.DALAtualizacaoAutomatica objDalAtualizacao = null;
            try
            {
                if (objInfoAtualizacao == null)
                {
                    throw new Exception("Objeto com a atualização não pode ser nulo.");
                }

                objDalAtualizacao = new DAL.DALAtualizacaoAutomatica();

                blnRetorno = objDalAtualizacao.RemoverTodasAtualizacoes();

                if (!blnRetorno)
                    throw new Exception("Não foi possível limpar o cache para atualização.");

                blnRetorno = objDalAtualizacao.InserirAtualizacao(objInfoAtualizacao);
                if (!blnRetorno)
                    throw new Exception("Não foi possível inserir o pacote para atualização.");

                blnRetorno = true;
            }
            catch (Exception e)
            {
                throw e;
            }
            return blnRetorno;
        }

        /// <summary>
        /// Extracts atualizacao.zip into the folder that holds it and then deletes the archive. The
        /// two-argument ExtractToDirectory throws IOException if a target file already exists,
        /// which the folder reset in GravarArquivoAtualizacaoDisco prevents when that method runs
        /// first.
        /// </summary>
        public void IniciarAtualizacaoLocal()
        {
            try
            {
                if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "atualizacao\\atualizacao.zip"))
                {
                    ZipFile.ExtractToDirectory(AppDomain.CurrentDomain.BaseDirectory + "atualizacao\\" + "atualizacao.zip", AppDomain.CurrentDomain.BaseDirectory + "atualizacao");
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "atualizacao\\atualizacao.zip");
                }
                else
                {
                    throw new Exception("Arquivo para descompactação inexistente.");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Starts appAtualizacao.exe from the extracted folder without waiting for it, so
        /// IniciarAtualizacaoLocal must have run first. UseShellExecute must be true for the
        /// "runas" verb, which asks Windows for elevation. On other systems no verb is set.
        /// </summary>
        public void AtualizarProgramaLocal()
        {
            try
            {
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.CreateNoWindow = false;
                processInfo.UseShellExecute = true;
                processInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atualizacao", "appAtualizacao.exe");
                processInfo.WindowStyle = ProcessWindowStyle.Normal;
                if (OperatingSystem.IsWindows()) processInfo.Verb = "runas";
                Process.Start(processInfo);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns the store's removal result directly. Unlike GravarArquivoAtualizaoBaseLocal, a
        /// false result is passed back rather than thrown.
        /// </summary>
        public bool RemoverArquivoAtualizaoBaseLocal()
        {
            bool blnRetorno = false;
            DAL.DALAtualizacaoAutomatica objDalAtualizacao = null;
            try
            {
                objDalAtualizacao = new DAL.DALAtualizacaoAutomatica();

                blnRetorno = objDalAtualizacao.RemoverTodasAtualizacoes();

            }
            catch (Exception e)
            {
                throw e;
            }

            return blnRetorno;
        }

        /// <summary>
        /// Changes the caller's object before posting it. The current ArquivoAtualizacaoBase64 text
        /// is taken as ASCII bytes and Base64-encoded again; for example, "AB" becomes bytes 65 and
        /// 66, which encode to "QUI=". The method returns true on a successful response and throws
        /// otherwise, so it never returns false.
        /// </summary>
        public bool RegistrarVersao(INFOAtualizacao atualizacao)
        {
            bool registradoComSucesso = false;
            try
            {
                // A null ArquivoAtualizacaoBase64 throws here before any request is made.
                // Non-ASCII characters become '?' under Encoding.ASCII.
                atualizacao.ArquivoAtualizacaoBase64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(atualizacao.ArquivoAtualizacaoBase64));
                var client = new RestSharp.RestClient(BLLGlobal.Instance.UrlAtualizacao);
                var request = new RestSharp.RestRequest("api/Atualizacao/RegistrarVersao/", RestSharp.Method.POST);
                // With a RequestBody parameter, RestSharp uses the parameter name, here
                // "text/json", as the body's content type.
                request.AddParameter("text/json", JsonConvert.SerializeObject(atualizacao), ParameterType.RequestBody);
                var response = client.Execute(request);

                if (!response.IsSuccessful)
                {
                    registradoComSucesso = false;
                    throw new Exception("Não foi possível registrar uma versão para atualização.");
                }
                registradoComSucesso = true;
            }
            catch (Exception e)
            {
                throw e;
            }

            return registradoComSucesso;
        }

        /// <summary>
        /// Sends a GET to the removal endpoint. Returns true on success, and otherwise throws with
        /// the response body as the message.
        /// </summary>
        public bool RemoverVersaoAtualizacao()
        {
            bool removidoComSucesso = false;
            try
            {
                var client = new RestSharp.RestClient(BLLGlobal.Instance.UrlAtualizacao);
                var request = new RestSharp.RestRequest("api/Atualizacao/RemoverVersaoAtualizacao/", RestSharp.Method.GET);
                var response = client.Execute(request);
                if (!response.IsSuccessful)
                {
                    removidoComSucesso = false;
                    throw new InvalidOperationException(response.Content);
                }
                removidoComSucesso = true;
            }
            catch (Exception e)
            {
                throw e;
            }

            return removidoComSucesso;

        }
    }
}
