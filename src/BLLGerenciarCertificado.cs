/*
 * Manages the user's digital certificates in three places: a remote discovery endpoint, the
 * Windows CurrentUser personal ("My") store, and the application's own records, reached through
 * DALCertificado. A store certificate counts as usable only when its subject CN yields a CPF/CNPJ,
 * it has a private key, and its key-provider property names the CSP provider. The listing methods
 * apply that filter and then reconcile the result with the stored list, rebinding missing entries
 * through IsCertificadoGravadoWindowsSucesso, which ties a certificate to a key container named
 * after its thumbprint. Removal methods act on both the store and the stored records, and the
 * remaining helpers parse subjects, format CPF/CNPJ and pass token-validity records through to
 * DALCertificado.
 */
namespace BLL
{
    using Newtonsoft.Json;
    using RestSharp;
    using System;
    using System.Collections.Generic;
    using System.IO.Compression;
    using DAL;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using static BLL.Wrapper.Wrapper;
    using INFO;
    using System.Text.Json;
    using System.Reflection;

    public class BLLGerenciarCertificado
    {
        /// <summary>
        /// Asks the remote service for certificate discovery data using the bearer token and
        /// returns it parsed as INFOCertificadoStatus. Deserialization errors inside the task
        /// propagate to the awaiting caller.
        /// </summary>
        public async Task<INFOCertificadoStatus> BoObterCertificadoDigital(string token)
        {
            INFOCertificadoStatus objCertificadoDigitalBase64 = null;
            // The RestSharp Execute call is synchronous, so it runs on a thread-pool task and the
            // caller's thread stays free while awaiting.
            await Task.Run(() =>
            {
                // Base address and proxy come from the shared global settings. A new client is
                // built for each call, so the default Authorization header added below applies to
                // this request only.
                RestClient objrestClient = new RestClient(BLLGlobal.Instance.UrlVidas);
                BLLProxy.SetProxyToRestClient(ref objrestClient);
                RestRequest objRestreq = new RestRequest("oauth/certificate-discovery-authorization/", Method.GET);
                objrestClient.AddDefaultHeader("Authorization", $"Bearer {token}");
                IRestResponse objResponse = objrestClient.Execute(objRestreq);
                // A non-success status or a transport failure gives null rather than an exception,
                // so callers must test the result for null.
                if (!objResponse.IsSuccessful)
                {
                    objCertificadoDigitalBase64 = null;
                }
                else
                {
                    objCertificadoDigitalBase64 = JsonConvert.DeserializeObject<INFOCertificadoStatus>(objResponse.Content);
                }
            });
            return objCertificadoDigitalBase64;
        }
        /// <summary>
        /// Created on first use by the methods that need the stored certificate list or that remove
        /// records. The token-validity methods build their own DALCertificado instead of using this
        /// field.
        /// </summary>
        private DALCertificado objDalCertificado = null;
        /// <summary>
        /// Grava o certificado na máquina windows.
        /// </summary>
        /// <param name="certificado">O certificado desejado.</param>
        /// <param name="provider">O tipo Producer (CSP | CNG).</param>
        /// <returns>Se o certificado está registrado na máquina.</returns>
        public bool IsCertificadoGravadoWindowsSucesso(System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, INFOEnum.TIPO_SERVICE_PROVIDER provider = INFOEnum.TIPO_SERVICE_PROVIDER.CSP)
        {
            bool blnCertificadoGravadoSucesso = false;
            try
            {
                // Opens the CurrentUser personal store for writing. The using block disposes the
                // store whether or not the property call below succeeds.
                using (System.Security.Cryptography.X509Certificates.X509Store objX509store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser))
                {
                    objX509store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                    // Adding a certificate that is already present replaces it rather than
                    // duplicating it, which is what lets IsProviderNameChanged rebind certificates
                    // that are already installed.
                    objX509store.Add(certificado);
                    System.IntPtr ptrCertHandle = System.IntPtr.Zero;
                    IntPtr ptrKeyProvider = IntPtr.Zero;
                    // The property must be set on the context that belongs to the store, so the
                    // store's copy is looked up by thumbprint after the Add. If nothing matches,
                    // the handle stays zero and the native call below receives it.
                    foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 objcert in objX509store.Certificates)
                    {
                        if (certificado.Thumbprint.Equals(objcert.Thumbprint))
                        {
                            ptrCertHandle = objcert.Handle;
                        }
                    }
                    BLL.Wrapper.Wrapper.CRYPT_KEY_PROV_INFO objKeyProvider = new CRYPT_KEY_PROV_INFO();
                    // The provider name selects the key storage: the CSP name for CSP and the key
                    // storage provider name otherwise. These same literals are what the listing
                    // methods and ObterInfoCspCng compare against when they read the property
                    // back.
                    objKeyProvider.ProvName = (provider == INFOEnum.TIPO_SERVICE_PROVIDER.CSP) ? "Valid Cryptographic Provider" : "VALID Key Storage Provider";
                    BLLGlobal.LOG.Info($" Classe:  {this.GetType().Name} --> Método: {System.Reflection.MethodBase.GetCurrentMethod().Name} --> Certificate: Thumbprint - {certificado.Thumbprint} : {certificado.SubjectName}");
                    // The key container is named after the certificate thumbprint, so binding only
                    // works when the private key lives in a container with that name.
                    objKeyProvider.ContainerName = certificado.Thumbprint;
                    // ProvType 1 is the RSA full provider type used with CSP. A ProvType of 0
                    // tells CryptoAPI that the provider is a CNG key storage provider.
                    objKeyProvider.ProvType = (uint)((provider == INFOEnum.TIPO_SERVICE_PROVIDER.CSP) ? 1 : 0);
                    objKeyProvider.Flags = 0;
                    objKeyProvider.ProvParam = 0;
                    objKeyProvider.rgProvParam = IntPtr.Zero;
                    // KeySpec 2 marks the key as a signature key (AT_SIGNATURE).
                    objKeyProvider.KeySpec = 0x2;
                    // The native call takes a pointer, so the structure is copied into unmanaged
                    // memory of exactly its marshalled size.
                    ptrKeyProvider = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CRYPT_KEY_PROV_INFO)));
                    Marshal.StructureToPtr(objKeyProvider, ptrKeyProvider, false);
                    try
                    {
                        // Property id 2 is the key-provider-info property, and setting it ties the
                        // stored certificate to the container and provider above. A false return
                        // is turned into an exception, so the method returns true or throws; it
                        // never returns false.
                        if (CertSetCertificateContextProperty(ptrCertHandle, 2, 0, ptrKeyProvider))
                        {
                            blnCertificadoGravadoSucesso = true;
                        }
                        else
                        {
                            throw new System.Exception("Não foi possível inserir o certificado.");
                        }
                    }
                    finally
                    {
                        // DestroyStructure frees what StructureToPtr allocated for the structure's
                        // string fields, and FreeHGlobal then frees the block itself. Both run
                        // even when the native call fails and the exception above is thrown.
                        Marshal.DestroyStructure<CRYPT_KEY_PROV_INFO>(ptrKeyProvider);
                        Marshal.FreeHGlobal(ptrKeyProvider);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return blnCertificadoGravadoSucesso;
        }
        /// <summary>
        /// Obtem a lista de certificados instalados na máquina windows.
        /// </summary>
        /// <returns>A lista de certificados instalados na máquina.</returns>
        public List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> ListarCertificadosInstaladosWindows()
        {
            // Returns (thumbprint, certificate) pairs for the store certificates that have a
            // CPF/CNPJ in the subject CN, a private key, and a key-provider property naming the
            // CSP provider. Certificates bound to the CNG provider, or with no provider property,
            // are left out.
            List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertificados = new List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>>();
            try
            {
                // Le o certificado no repositório My do usuario atual
                System.Security.Cryptography.X509Certificates.X509Store objX509store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                // OpenExistingOnly without ReadWrite opens the store read-only. It fails instead
                // of creating the store when the store does not exist.
                objX509store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                // Percorre todos os certificados
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 objcert in objX509store.Certificates)
                {
                    // Each certificate is checked inside its own try block, so a failure on one
                    // only skips it and the scan goes on. For example, a CN with no colon makes
                    // ObterCPFCNPJDoCertificado throw, and that certificate is simply not listed.
                    try
                    {
                        if (!this.ObterCPFCNPJDoCertificado(Convert.ToBase64String(objcert.RawData)).Equals(string.Empty) && objcert.HasPrivateKey)
                        {
                            uint cbData = 0;
                            try
                            {
                                System.IntPtr ptrCertHandle = objcert.Handle;
                                // Two-call pattern: this first call, with a null buffer, only
                                // writes the needed size into cbData. A false return means the
                                // certificate has no key-provider property, and it is skipped.
                                if (CertGetCertificateContextProperty(ptrCertHandle, 2, IntPtr.Zero, ref cbData))
                                {
                                    try
                                    {
                                        // The second call fills a buffer of that size.
                                        // PtrToStructure reads the structure at the buffer's
                                        // start, and its string fields point further into the same
                                        // buffer.
                                        IntPtr pvData = Marshal.AllocHGlobal((int)cbData);
                                        if (CertGetCertificateContextProperty(ptrCertHandle, 0x2, pvData, ref cbData))
                                        {
                                            CRYPT_KEY_PROV_INFO kpi = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pvData, typeof(CRYPT_KEY_PROV_INFO));
                                            // Trim tolerates surrounding whitespace in the stored
                                            // provider name. The comparison is otherwise exact and
                                            // case-sensitive.
                                            if (kpi.ProvName != null)
                                            {
                                                if (kpi.ProvName.Trim().Equals("Valid Cryptographic Provider"))
                                                {
                                                    Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> cert = new Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>(objcert.Thumbprint, objcert);
                                                    lstCertificados.Add(cert);
                                                }
                                            }
                                            // The buffer is released only after the structure has
                                            // been read, because the structure's strings were read
                                            // from inside it.
                                            System.Runtime.InteropServices.Marshal.FreeHGlobal(pvData);
                                        }
                                    }
                                    catch (System.Exception) { }
                                }
                            }
                            catch (System.Exception) { }
                        }
                    }
                    catch (System.Exception) { }
                }
                objX509store.Close();
                objX509store.Dispose();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return lstCertificados;
        }
        /// <summary>
        /// Obtem a lista de certificados instalados na aplicação.
        /// </summary>
        /// <returns>A lista de certificados instalados na aplicação + Windows.</returns>
        public List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> ListarCertificadosInstalados()
        {
            // Merges the application's stored list with the CSP-bound store certificates. A stored
            // certificate found among them is returned as the store's pair; one that is missing is
            // rebound to CSP and returned as the stored pair. The result follows the stored list's
            // order and leaves out store certificates the application has no record of.
            List<Tuple<string, X509Certificate2>> lstCertificados = new List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>>();
            try
            {
                if(objDalCertificado == null)
                    objDalCertificado = new DALCertificado();
                List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertCSP = new List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>>();
                // Item1 of a stored pair is the alias that ObterCerticatefingerprintDoAlias
                // searches, while Item1 of a store pair is the thumbprint. The Item1 of a returned
                // entry therefore depends on which branch added it.
                List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertDB = objDalCertificado.ListarCertificadosInstalados();
                // Le o certificado no repositório My do usuario atual
                System.Security.Cryptography.X509Certificates.X509Store objX509store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                objX509store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                // Percorre todos os certificados
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 objcert in objX509store.Certificates)
                {
                    // Same per-certificate filter as ListarCertificadosInstaladosWindows; any
                    // failure on one certificate is swallowed and only skips that certificate.
                    try
                    {
                        if (!this.ObterCPFCNPJDoCertificado(Convert.ToBase64String(objcert.RawData)).Equals(string.Empty) && objcert.HasPrivateKey)
                        {
                            uint cbData = 0;
                            try
                            {
                                System.IntPtr ptrCertHandle = objcert.Handle;
                                if (CertGetCertificateContextProperty(ptrCertHandle, 2, IntPtr.Zero, ref cbData))
                                {
                                    try
                                    {
                                        IntPtr pvData = Marshal.AllocHGlobal((int)cbData);
                                        if (CertGetCertificateContextProperty(ptrCertHandle, 0x2, pvData, ref cbData))
                                        {
                                            CRYPT_KEY_PROV_INFO kpi = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pvData, typeof(CRYPT_KEY_PROV_INFO));
                                            if (kpi.ProvName != null)
                                            {
                                                if (kpi.ProvName.Trim().Equals("Valid Cryptographic Provider"))
                                                {
                                                    Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> cert = new Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>(objcert.Thumbprint, objcert);
                                                    lstCertCSP.Add(cert);
                                                }
                                            }
                                            System.Runtime.InteropServices.Marshal.FreeHGlobal(pvData);
                                        }
                                    }
                                    catch (System.Exception) { }
                                }
                            }
                            catch (System.Exception) { }
                        }
                    }
                    catch(System.Exception) { }
                }
                // The store is closed before the merge, because IsCertificadoGravadoWindowsSucesso
                // opens its own writable store.
                objX509store.Close();
                objX509store.Dispose();
                // Thumbprints are compared exactly. Both sides come from the Thumbprint property,
                // which gives uppercase hex, so no case folding is needed.
                foreach (Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> certDB in lstCertDB)
                {
                    bool blnStatus = false;
                    // Each store entry with a matching thumbprint is added, so a thumbprint that
                    // appears once on each side yields one entry in the result.
                    foreach (Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> certCSP in lstCertCSP)
                    {
                        if (certDB.Item2.Thumbprint.Equals(certCSP.Item2.Thumbprint))
                        {
                            blnStatus = true;
                            lstCertificados.Add(certCSP);
                        }
                    }
                    // This branch covers a certificate that is absent from the store and also one
                    // bound to another provider such as CNG; either way it is re-added and bound
                    // to CSP. A failed bind throws out of this method, so blnSucesso is true
                    // whenever it is tested.
                    if (!blnStatus)
                    {
                        bool blnSucesso = this.IsCertificadoGravadoWindowsSucesso(certDB.Item2, INFOEnum.TIPO_SERVICE_PROVIDER.CSP);
                        if (blnSucesso)
                            lstCertificados.Add(certDB);
                    }
                        
                }

            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return lstCertificados;
        }
        /// <summary>
        /// Obtem a propriedade informação oculta(Provider) do certificado.
        /// </summary>
        /// <returns>Provider do Certificado.</returns>
        public string ObterInfoCspCng()
        {
            // Returns "CSP" or "CNG" from the provider name of the stored certificates found among
            // the store's CSP-bound certificates, or an empty string when none is found. Stored
            // certificates missing from that set are logged and rebound to CSP, and this does not
            // change the returned value.
            string strTipoProvider = string.Empty;
            try
            {
                if (objDalCertificado == null)
                    objDalCertificado = new DALCertificado();
                List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertCSP = new List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>>();
                List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertDB = objDalCertificado.ListarCertificadosInstalados();
                // Le o certificado no repositório My do usuario atual
                System.Security.Cryptography.X509Certificates.X509Store objX509store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                objX509store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                // Percorre todos os certificados
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 objcert in objX509store.Certificates)
                {
                    try
                    {
                        if (!this.ObterCPFCNPJDoCertificado(Convert.ToBase64String(objcert.RawData)).Equals(string.Empty) && objcert.HasPrivateKey)
                        {
                            uint cbData = 0;
                            try
                            {
                                System.IntPtr ptrCertHandle = objcert.Handle;
                                if (CertGetCertificateContextProperty(ptrCertHandle, 2, IntPtr.Zero, ref cbData))
                                {
                                    try
                                    {
                                        IntPtr pvData = Marshal.AllocHGlobal((int)cbData);
                                        if (CertGetCertificateContextProperty(ptrCertHandle, 0x2, pvData, ref cbData))
                                        {
                                            CRYPT_KEY_PROV_INFO kpi = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pvData, typeof(CRYPT_KEY_PROV_INFO));
                                            if (kpi.ProvName != null)
                                            {
                                                if (kpi.ProvName.Trim().Equals("Valid Cryptographic Provider"))
                                                {
                                                    Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> cert = new Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>(objcert.Thumbprint, objcert);
                                                    lstCertCSP.Add(cert);
                                                }
                                            }
                                            System.Runtime.InteropServices.Marshal.FreeHGlobal(pvData);
                                        }
                                    }
                                    catch (System.Exception) { }
                                }
                            }
                            catch (System.Exception) { }
                        }
                    }
                    catch (System.Exception) { }
                }
                // The store stays open through this loop because the inner scan enumerates
                // objX509store.Certificates again. It is closed only after both loops finish.
                foreach (Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> certDB in lstCertDB)
                {
                    bool blnStatus = false;
                    foreach (Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> certCSP in lstCertCSP)
                    {
                        if (certDB.Item2.Thumbprint.Equals(certCSP.Item2.Thumbprint))
                        {
                            blnStatus = true;
                            
                            // Re-reads the provider property of the store entry with the matching
                            // thumbprint. It applies the same CN and private-key checks and the
                            // same size-then-data read as the first scan.
                            X509Certificate2Enumerator objcert = objX509store.Certificates.GetEnumerator();
                            while(objcert.MoveNext())
                            {
                                try
                                {
                                    if (!this.ObterCPFCNPJDoCertificado(Convert.ToBase64String(objcert.Current.RawData)).Equals(string.Empty) && objcert.Current.HasPrivateKey && objcert.Current.Thumbprint.Equals(certCSP.Item2.Thumbprint))
                                    {
                                        uint cbData = 0;
                                        try
                                        {
                                            System.IntPtr ptrCertHandle = objcert.Current.Handle;
                                            if (CertGetCertificateContextProperty(ptrCertHandle, 2, IntPtr.Zero, ref cbData))
                                            {
                                                try
                                                {
                                                    IntPtr pvData = Marshal.AllocHGlobal((int)cbData);
                                                    if (CertGetCertificateContextProperty(ptrCertHandle, 0x2, pvData, ref cbData))
                                                    {
                                                        CRYPT_KEY_PROV_INFO kpi = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pvData, typeof(CRYPT_KEY_PROV_INFO));
                                                        if (kpi.ProvName != null)
                                                        {
                                                            if (kpi.ProvName.Trim().Equals("Valid Cryptographic Provider"))
                                                            {
                                                                // Each recognised name overwrites strTipoProvider,
                                                                // so when several certificates match, the last one
                                                                // decides. An unrecognised name leaves the previous
                                                                // value in place.
                                                                strTipoProvider = "CSP";
                                                            }
                                                            else if (kpi.ProvName.Trim().Equals("VALID Key Storage Provider"))
                                                            {
                                                                strTipoProvider = "CNG";
                                                            }
                                                            
                                                        }
                                                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pvData);
                                                    }
                                                }
                                                catch (System.Exception) { }
                                            }
                                        }
                                        catch (System.Exception) { }
                                    }
                                }
                                catch (System.Exception) { }
                            }
                        }
                    }
                    if (!blnStatus)
                    {
                        // The log text records that a certificate missing from the CSP-bound set
                        // may be bound to CNG. The rebind result is ignored, but a failed rebind
                        // throws out of this method.
                        BLLGlobal.LOG.Info($" Classe:  {this.GetType().Name} --> Método: {System.Reflection.MethodBase.GetCurrentMethod().Name} --> Certificate Not Found - Possibly for being registered as CNG: Thumbprint - {certDB.Item2.Thumbprint} : {certDB.Item2.Subject}");
                        this.IsCertificadoGravadoWindowsSucesso(certDB.Item2, INFOEnum.TIPO_SERVICE_PROVIDER.CSP);
                    }

                }
                objX509store.Close();
                objX509store.Dispose();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return strTipoProvider;
        }
        /// <summary>
        /// Regrava os certificados instalados com o tipo de provider informado.
        /// </summary>
        /// <returns>Se a última gravação teve sucesso.</returns>
        public bool IsProviderNameChanged(INFOEnum.TIPO_SERVICE_PROVIDER tpServiceProvider)
        {
            // Rebinds every certificate returned by ListarCertificadosInstalados to the requested
            // provider and returns the result of the last bind. An empty list, or a provider value
            // other than CSP or CNG, leaves the result false. Because a failed bind throws, a
            // non-empty list with CSP or CNG yields true. The listing call may itself rebind
            // missing certificates to CSP first.
            bool blnStatus = false;
            try
            {
                List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertCSP = ListarCertificadosInstalados();
                foreach (Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> certCSP in lstCertCSP)
                {
                    if (tpServiceProvider == INFOEnum.TIPO_SERVICE_PROVIDER.CSP)
                    {
                        blnStatus = this.IsCertificadoGravadoWindowsSucesso(certCSP.Item2, INFOEnum.TIPO_SERVICE_PROVIDER.CSP);
                    }else if (tpServiceProvider == INFOEnum.TIPO_SERVICE_PROVIDER.CNG)
                    {
                        blnStatus = this.IsCertificadoGravadoWindowsSucesso(certCSP.Item2, INFOEnum.TIPO_SERVICE_PROVIDER.CNG);
                    }
                }

            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return blnStatus;
        }
        
        /// <summary>
        /// Remove um certificado da máquina windows.
        /// </summary>
        /// <param name="certificado">O certificado desejado.</param>
        /// <returns>Se o certificado foi removido da máquina.</returns>
        public bool IsCertificadoRemovidoWindowsSucesso(System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
        {
            // Removes the certificate from the CurrentUser personal store only; the application's
            // stored record is kept. With ReadWrite and OpenExistingOnly the open fails rather
            // than creating a missing store, and any failure is rethrown, so the method returns
            // true or throws.
            bool blnStatus = false;
            try
            {
                using (System.Security.Cryptography.X509Certificates.X509Store objX509store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser))
                {
                    objX509store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite | System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                    objX509store.Remove(certificado);
                    blnStatus = true;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return blnStatus;
        }
        /// <summary>
        /// Remove um certificado da aplicação e Windows.
        /// </summary>
        /// <param name="certificado">O certificado desejado.</param>
        /// <returns>Se o certificado foi removido da aplicação e da máquina</returns>
        public bool IsCertificadoRemovidoSucesso(System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
        {
            // Removes the certificate from the store first and then deletes the stored record
            // keyed by the uppercased thumbprint. If the store step throws, the stored record is
            // left in place.
            bool blnStatus = false;
            try
            {
                using (System.Security.Cryptography.X509Certificates.X509Store objX509store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser))
                {
                    objX509store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite | System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                    objX509store.Remove(certificado);
                    if (objDalCertificado == null)
                        objDalCertificado = new DALCertificado();
                    objDalCertificado.RemoverCertificado(certificado.Thumbprint.ToUpper());
                    blnStatus = true;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return blnStatus;
        }
        /// <summary>
        /// Remove todos os certificados da aplicação e máquina Windows.
        /// </summary>
        /// <returns>Se terminou de remover.</returns>
        public bool IsTodosCertificadosRemovidosSucesso()
        {
            // Removes only the certificates that ListarCertificadosInstaladosWindows returns, from
            // both the store and the application records. Stored records with no matching
            // CSP-bound store certificate remain, and an empty list counts as success.
            bool blnStatus = false;
            try
            {
                List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertCSP = ListarCertificadosInstaladosWindows();
                if (lstCertCSP.Count == 0)
                {
                    blnStatus = true;
                }
                else
                {
                    foreach (Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> certCSP in lstCertCSP)
                    {
                        // The loop stops at the first false result. Because removal returns true
                        // or throws, it either removes every listed certificate or throws at the
                        // first failure.
                        blnStatus = this.IsCertificadoRemovidoSucesso(certCSP.Item2);
                        if (!blnStatus)
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return blnStatus;
        }
        /// <summary>
        /// Obter o certificado de uma string base64.
        /// </summary>
        /// <returns>Objeto de certificado.</returns>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 ObterCertificado(string base64)
        {
            // Decodes the base64 text into certificate bytes. Invalid base64, or bytes that are
            // not a certificate, raise an exception that is rethrown to the caller.
            System.Security.Cryptography.X509Certificates.X509Certificate2 objCert = null;
            try
            {
                objCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(base64));
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return objCert;
        }
        /// <summary>
        /// Obter o CPF/CNPJ de um certificado a partir de uma string base64.
        /// </summary>
        /// <returns>CPF/CNPJ.</returns>
        public string ObterCPFCNPJDoCertificado(string base64)
        {
            // Takes the CPF/CNPJ as the text after the first colon in a subject part that contains
            // CN=. For example, "CN=NOME:12345678901, OU=X" splits on commas into
            // "CN=NOME:12345678901" and " OU=X", and the first part splits on colons into
            // "CN=NOME" and "12345678901". The result is empty when no part contains CN=, and a CN
            // with no colon makes the index throw, which the listing loops catch as a skip.
            string strCPFCNPJ = string.Empty;
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 objCert = this.ObterCertificado(base64);
                string [] nodes = objCert.Subject.Split(new string[] { "," }, StringSplitOptions.None) ;
                foreach(string strNode in nodes)
                {
                    if (strNode.Contains("CN="))
                    {
                        // When several parts contain CN=, each one overwrites the previous, so the
                        // last one wins. Only the segment between the first and second colon is
                        // kept.
                        strCPFCNPJ = strNode.Split(new string[] { ":" }, StringSplitOptions.None)[1];
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return strCPFCNPJ;
        }
        /// <summary>
        /// Obter o CPF/CNPJ de um certificado a partir de um subject.
        /// </summary>
        /// <returns>CPF/CNPJ.</returns>
        public string ObterCPFCNPJDoSubjectCertificado(string subject)
        {
            // Uses the same parsing as ObterCPFCNPJDoCertificado but works on a subject string
            // directly, so no certificate is decoded. A null subject throws.
            string strCPFCNPJ = string.Empty;
            try
            {
                string[] nodes = subject.Split(new string[] { "," }, StringSplitOptions.None);
                foreach (string strNode in nodes)
                {
                    if (strNode.Contains("CN="))
                    {
                        strCPFCNPJ = strNode.Split(new string[] { ":" }, StringSplitOptions.None)[1];
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return strCPFCNPJ;
        }
        /// <summary>
        /// Obter o CPF/CNPJ de um certificado a partir de um thumbprint.
        /// </summary>
        /// <returns>CPF/CNPJ.</returns>
        public string ObterCPFCNPJDoThumbprint(string thumbprint)
        {
            // Finds a store certificate by thumbprint and parses its subject, returning empty when
            // none matches. The argument is uppercased and trimmed because store thumbprints are
            // uppercase hex, so " ab12 " matches "AB12".
            string strCPFCNPJ = string.Empty;
            try
            {
                System.Security.Cryptography.X509Certificates.X509Store objX509store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                objX509store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                // Percorre todos os certificados
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 objcert in objX509store.Certificates)
                {
                    if (objcert.Thumbprint.Equals(thumbprint.ToUpper().Trim()))
                    {
                        strCPFCNPJ = ObterCPFCNPJDoSubjectCertificado(objcert.Subject);
                        // The store is closed on a match and again after the loop, so both the
                        // match path and the no-match path end with the store closed.
                        objX509store.Close();
                        objX509store.Dispose();
                        break;
                    }
                }
                objX509store.Close();
                objX509store.Dispose();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return strCPFCNPJ;
        }
        /// <summary>
        /// Obtem o CPF/CNPJ formatado.
        /// </summary>
        /// <returns>CPF/CNPJ Formatado.</returns>
        public string FormatarCPFCNPJ(string cpfcnpj)
        {
            // Length picks the layout: 11 characters are formatted as a CPF, 14 as a CNPJ, and any
            // other length throws. Parsing to UInt64 drops leading zeros, but the zero
            // placeholders put them back: "01234567890" becomes 1234567890 and then
            // "012.345.678-90", and "12345678000195" becomes "12.345.678/0001-95". Non-digit
            // characters make Convert.ToUInt64 throw.
            string strCPFCNPJ = string.Empty;
            try
            {
                if (cpfcnpj.Length == 11)
                    strCPFCNPJ = Convert.ToUInt64(cpfcnpj).ToString(@"000\.000\.000\-00");
                else if (cpfcnpj.Length == 14)
                    strCPFCNPJ = Convert.ToUInt64(cpfcnpj).ToString(@"00\.000\.000\/0000\-00");
                else
                    throw new System.Exception("CPF ou CNPJ inválido.");
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return strCPFCNPJ;
        }
        /// <summary>
        /// Obter o nome do certificado a partir de uma string subject.
        /// </summary>
        /// <returns>Nome do Certificado.</returns>
        public string ObterNomeDoSubjectCertificado(string subject)
        {
            // Returns the CN text before the first colon, with CN= removed, from the first subject
            // part that contains CN; this check does not require the equals sign.
            // "CN=NOME:12345678901, OU=X" gives "NOME". A CN with no colon returns its whole text,
            // and no match returns empty.
            string strName = string.Empty;
            try
            {
                string[] nodes = subject.Split(new string[] { "," }, StringSplitOptions.None);
                foreach (string strNode in nodes)
                {
                    if (strNode.Contains("CN"))
                    {
                        strName = (strNode.Split(new string[] { ":" }, StringSplitOptions.None)[0]).Replace("CN=", "");
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return strName;
        }
        /// <summary>
        /// Obtem os certificados a partir de uma lista de certificados base64.
        /// </summary>
        /// <returns>Lista de Certificados.</returns>
        public List<System.Security.Cryptography.X509Certificates.X509Certificate2> ListarCertificados(List<string> lstBase64)
        {
            // Decodes each base64 entry in order. A single invalid entry throws, so no partial
            // list is returned, and a null input list also throws.
            List<System.Security.Cryptography.X509Certificates.X509Certificate2> lstCertificados = null;
            try
            {
                lstCertificados = new List<X509Certificate2>();
                foreach (string item in lstBase64)
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate2 objcert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(item));
                    lstCertificados.Add(objcert);
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return lstCertificados;
        }
        /// <summary>
        /// Obter o CertificateFingerprint de um certificado a partir de um alias.
        /// </summary>
        /// <returns>CertificateFingerprint.</returns>
        public string ObterCerticatefingerprintDoAlias(string alias)
        {
            // Searches Item1 of the application's stored pairs for the alias and returns that
            // certificate's thumbprint. Only the argument is trimmed, and the comparison is
            // case-sensitive. A null stored list or no match returns empty.
            string strCertificateFingerprint = string.Empty;
            try
            {
                if (objDalCertificado == null)
                    objDalCertificado = new DALCertificado();
                List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertCSP = objDalCertificado.ListarCertificadosInstalados();
                if (lstCertCSP != null)
                {
                    foreach (Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> certCSP in lstCertCSP)
                    {
                        if (certCSP.Item1.Equals(alias.Trim()))
                        {
                            strCertificateFingerprint = certCSP.Item2.Thumbprint;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return strCertificateFingerprint;
        }
        /// <summary>
        /// Obter o alias de um certificado a partir de um CertificateFingerprint/Thumbprint.
        /// </summary>
        /// <returns>O alias do certificado.</returns>
        public string ObterAliasCertificateDoThumbprint(string thumbprint)
        {
            // Reverse lookup: matches the uppercased, trimmed thumbprint against the stored
            // certificates and returns the first match's Item1. No match returns empty, while a
            // null stored list throws, unlike ObterCerticatefingerprintDoAlias.
            string strAlias = string.Empty;
            try
            {
                if (objDalCertificado == null)
                    objDalCertificado = new DALCertificado();
                List<Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2>> lstCertCSP = objDalCertificado.ListarCertificadosInstalados();
                if (lstCertCSP != null)
                {
                    foreach (Tuple<string, System.Security.Cryptography.X509Certificates.X509Certificate2> certCSP in lstCertCSP)
                    {
                        if (certCSP.Item2.Thumbprint.Equals(thumbprint.ToUpper().Trim()))
                        {
                            strAlias = certCSP.Item1;
                            break;
                        }
                    }
                }
                else
                {
                    throw new System.Exception("Não foi possível obter uma lista de certificados.");
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return strAlias;
        }
        /// <summary>
        /// Insere a validade do Token de um certificado.
        /// </summary>
        /// <param name="validadeToken">A informação de validade e certificado.</param>
        /// <returns>Sucesso.</returns>
        public bool InserirValidadeToken(INFOValidadeToken validadeToken)
        {
            // Replaces any existing validity record for the fingerprint by deleting it before
            // inserting the new one. The returned value reflects only the insert, because the
            // result of the removal is overwritten.
            bool blnSucesso = false;
            DALCertificado objDalToken = null;
            try
            {
                objDalToken = new DALCertificado();
                blnSucesso = objDalToken.RemoverValidadeToken(validadeToken.CertificateFingerprint);
                blnSucesso = objDalToken.InserirValidadeToken(validadeToken);

            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return blnSucesso;
        }
        /// <summary>
        /// Remove a Validade do token de um certificado.
        /// </summary>
        /// <param name="pStrCertificateFingerprint">O CertificateFingerprint.</param>
        /// <returns>Sucesso.</returns>
        public bool RemoverValidadeToken(string pStrCertificateFingerprint)
        {
            // Delegates to a new DALCertificado and returns whatever the data layer reports for
            // the deletion.
            bool blnSucesso = false;
            DALCertificado objDalToken = null;
            try
            {
                objDalToken = new DALCertificado();
                blnSucesso = objDalToken.RemoverValidadeToken(pStrCertificateFingerprint);

            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return blnSucesso;
        }
        /// <summary>
        /// Obtém a Validade do Token de um certificado.
        /// </summary>
        /// <param name="pStrCertificateFingerprint">O CertificateFingerprint do certificado.</param>
        /// <returns>Um objeto de validade de token.</returns>
        public INFOValidadeToken ObterValidadeToken(string pStrCertificateFingerprint)
        {
            // Returns the data layer's validity record for the fingerprint, using a new
            // DALCertificado for each call.
            DALCertificado objDalToken = null;
            try
            {
                objDalToken = new DALCertificado();
                return objDalToken.ObterValidadeToken(pStrCertificateFingerprint);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Obtém a lista de Validades de Tokens dos certificados.
        /// </summary>
        /// <returns>Uma lista de Tokens de certificados.</returns>
        public List<INFOValidadeToken> ListarValidadeToken()
        {
            // Returns every validity record that the data layer holds, using a new DALCertificado
            // for each call.
            DALCertificado objDalToken = null;
            try
            {
                objDalToken = new DALCertificado();
                return objDalToken.ListarValidadeToken();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
    }
}
