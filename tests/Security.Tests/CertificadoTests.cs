/*
 * Tests certificate handling across the current user's personal certificate store and the
 * certificado table of the local database. Each test instance creates two fresh self-signed
 * certificates: the marked one is written to the store by the library, which attaches key-provider
 * information, while the other is added to the store directly and has none. The store listing is
 * expected to show only certificates carrying that information. Marca reads the provider property
 * back through the native wrapper, and Dispose removes both certificates from database and store
 * after every test.
 */
using BLL;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static BLL.Wrapper.Wrapper;

namespace Security.Tests
{
    public class CertificadoTests : IDisposable
    {
        private readonly BLLGerenciarCertificado bll = new BLLGerenciarCertificado();
        /// <summary>
        /// The CN holds a name and an 11-digit number after a colon, the form the CPF/CNPJ
        /// extraction reads.
        /// </summary>
        private readonly X509Certificate2 marcado = NovoCertificado("FULANO:12345678901");
        private readonly X509Certificate2 semMarca = NovoCertificado("BELTRANO:98765432100");

        /// <summary>
        /// Creates a 2048-bit RSA self-signed certificate valid from yesterday to 30 days ahead, so
        /// it is already valid when created.
        /// </summary>
        internal static X509Certificate2 NovoCertificado(string cn)
        {
            using (var rsa = RSA.Create(2048))
                return new CertificateRequest("CN=" + cn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        }

        /// <summary>
        /// Writes a row straight into the certificado table with the certificate's DER bytes as
        /// Base64, bypassing the library's own insert path.
        /// </summary>
        internal static void InserirNoBanco(string alias, X509Certificate2 certificado)
        {
            new DAL.DALCertificado().ListarCertificadosInstalados();
            using (var conexao = new SqliteConnection("Data Source=" + DAL.DALConexao.CaminhoBanco))
            {
                conexao.Open();
                var comando = conexao.CreateCommand();
                comando.CommandText = "INSERT INTO certificado (alias, certificado) VALUES ($alias, $certificado)";
                comando.Parameters.AddWithValue("$alias", alias);
                comando.Parameters.AddWithValue("$certificado", Convert.ToBase64String(certificado.RawData));
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds the certificate in the store by thumbprint without checking validity (validOnly
        /// false), so self-signed certificates are found; returns null when absent.
        /// </summary>
        private static X509Certificate2 NoStore(X509Certificate2 certificado)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, certificado.Thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
            }
        }

        private static CRYPT_KEY_PROV_INFO? Marca(X509Certificate2 certificado)
        {
            uint tamanho = 0;
            // Two-call pattern: first ask with a null buffer only for the size, returning null
            // when the certificate has no such property, then fill an unmanaged buffer of that
            // size.
            if (!CertGetCertificateContextProperty(certificado.Handle, 2, IntPtr.Zero, ref tamanho))
                return null;
            var dados = Marshal.AllocHGlobal((int)tamanho);
            try
            {
                Assert.True(CertGetCertificateContextProperty(certificado.Handle, 2, dados, ref tamanho));
                return Marshal.PtrToStructure<CRYPT_KEY_PROV_INFO>(dados);
            }
            finally
            {
                Marshal.FreeHGlobal(dados);
            }
        }

        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so both
        /// certificates are cleared from database and store whatever the test did.
        /// </summary>
        public void Dispose()
        {
            foreach (var certificado in new[] { marcado, semMarca })
            {
                new DAL.DALCertificado().RemoverCertificado(certificado.Thumbprint);
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(certificado);
                }
            }
        }

        [Fact]
        public void GravaOCertificadoNoStoreComAMarcaDoProvedor()
        {
            // Writing through the library is expected to set the provider name, a container named
            // after the thumbprint and provider type 1, which Marca reads back.
            Assert.True(bll.IsCertificadoGravadoWindowsSucesso(marcado));
            var marca = Marca(NoStore(marcado)).Value;
            Assert.Equal("Valid Cryptographic Provider", marca.ProvName);
            Assert.Equal(marcado.Thumbprint, marca.ContainerName);
            Assert.Equal(1u, marca.ProvType);
        }

        [Fact]
        public void ListaSoOsMarcadosEReinstalaOsDoBanco()
        {
            bll.IsCertificadoGravadoWindowsSucesso(marcado);
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Added straight to the store, so it has no provider property and must be left out
                // of the library's listing.
                store.Add(semMarca);
            }
            var windows = bll.ListarCertificadosInstaladosWindows();
            Assert.Contains(windows, c => c.Item1 == marcado.Thumbprint);
            Assert.DoesNotContain(windows, c => c.Item1 == semMarca.Thumbprint);

            // With the certificate removed from the store and present only in the database,
            // listing installed certificates is expected to reinstall it together with its
            // provider property.
            bll.IsCertificadoRemovidoWindowsSucesso(marcado);
            InserirNoBanco("alias-fulano", marcado);
            Assert.Null(NoStore(marcado));
            var instalados = bll.ListarCertificadosInstalados();
            Assert.Contains(instalados, c => c.Item2.Thumbprint == marcado.Thumbprint);
            Assert.NotNull(Marca(NoStore(marcado)));
        }

        [Fact]
        public void ProvedorDoCertificadoETrocaParaCng()
        {
            bll.IsCertificadoGravadoWindowsSucesso(marcado);
            InserirNoBanco("alias-fulano", marcado);
            // With a marked certificate present the current provider is reported as CSP; switching
            // to CNG rewrites the property with type 0 and a different provider name.
            Assert.Equal("CSP", bll.ObterInfoCspCng());
            Assert.True(bll.IsProviderNameChanged(INFO.INFOEnum.TIPO_SERVICE_PROVIDER.CNG));
            Assert.Equal(0u, Marca(NoStore(marcado)).Value.ProvType);
            Assert.Equal("VALID Key Storage Provider", Marca(NoStore(marcado)).Value.ProvName);
        }

        [Fact]
        public void RemoveDoStoreEDoBanco()
        {
            bll.IsCertificadoGravadoWindowsSucesso(semMarca);
            Assert.True(bll.IsCertificadoRemovidoWindowsSucesso(semMarca));
            Assert.Null(NoStore(semMarca));

            bll.IsCertificadoGravadoWindowsSucesso(marcado);
            InserirNoBanco("alias-fulano", marcado);
            // Removing a certificate that is also in the database clears both the store and its
            // alias row, so the alias lookup then returns an empty string.
            Assert.True(bll.IsCertificadoRemovidoSucesso(marcado));
            Assert.Null(NoStore(marcado));
            Assert.Equal(string.Empty, bll.ObterCerticatefingerprintDoAlias("alias-fulano"));

            bll.IsCertificadoGravadoWindowsSucesso(marcado);
            // Removing all is expected to clear a certificate the library had put in the store.
            Assert.True(bll.IsTodosCertificadosRemovidosSucesso());
            Assert.Null(NoStore(marcado));
        }

        [Fact]
        public void LeOCertificadoDeBase64EDoThumbprint()
        {
            var base64 = Convert.ToBase64String(marcado.RawData);
            Assert.Equal(marcado.Thumbprint, bll.ObterCertificado(base64).Thumbprint);
            Assert.Equal("12345678901", bll.ObterCPFCNPJDoCertificado(base64));
            // The second subject also has an OU part, and the 14-digit number after the colon is
            // returned in full.
            Assert.Equal("12345678000195", bll.ObterCPFCNPJDoCertificado(Convert.ToBase64String(NovoCertificado("EMPRESA:12345678000195, OU=RFB e-CNPJ A1").RawData)));
            // The result keeps the order of the Base64 input list.
            Assert.Equal(new[] { marcado.Thumbprint, semMarca.Thumbprint }, bll.ListarCertificados(new() { base64, Convert.ToBase64String(semMarca.RawData) }).Select(c => c.Thumbprint));
            bll.IsCertificadoGravadoWindowsSucesso(marcado);
            // The thumbprint lookup is expected to ignore case.
            Assert.Equal("12345678901", bll.ObterCPFCNPJDoThumbprint(marcado.Thumbprint.ToLower()));
        }

        [Fact]
        public void AliasEThumbprintPeloBanco()
        {
            InserirNoBanco("alias-fulano", marcado);
            // The alias is matched after trimming surrounding spaces, the reverse lookup ignores
            // thumbprint case, and an unknown thumbprint gives an empty string rather than null.
            Assert.Equal(marcado.Thumbprint, bll.ObterCerticatefingerprintDoAlias(" alias-fulano "));
            Assert.Equal("alias-fulano", bll.ObterAliasCertificateDoThumbprint(marcado.Thumbprint.ToLower()));
            Assert.Equal(string.Empty, bll.ObterAliasCertificateDoThumbprint(semMarca.Thumbprint));
        }
    }
}
