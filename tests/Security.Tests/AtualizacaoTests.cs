/*
 * Tests the automatic-update logic against three sources: a folder of versioned zip packages,
 * records in the local database, and a package installed on disk. The folder test expects the
 * version to be read from the package file name and the content returned as Base64. The last test
 * builds a zip in memory, installs it, and then waits for the updater inside it to show that it
 * ran.
 */
using BLL;
using INFO;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    public class AtualizacaoTests
    {
        private readonly BLLGerenciarAtualizacaoAutomatica bll = new BLLGerenciarAtualizacaoAutomatica();

        [Fact]
        public void ServidorLeAUltimaVersaoDaPastaDeAtualizacao()
        {
            var pasta = Directory.CreateDirectory(@"C:\temp\atualizacao\");
            // The whole folder is deleted in finally, so packages written here do not leak into
            // other tests.
            try
            {
                File.WriteAllText(Path.Combine(pasta.FullName, "cliente_versao_1_0_0.zip"), "antigo");
                // The older package also gets an earlier write time, so it is older by both name
                // and timestamp.
                File.SetLastWriteTime(Path.Combine(pasta.FullName, "cliente_versao_1_0_0.zip"), DateTime.Now.AddDays(-1));
                File.WriteAllText(Path.Combine(pasta.FullName, "cliente_versao_1_2_0.zip"), "novo");

                // Asking from 1.0.0 returns 1.2.0 with the file content Base64-encoded; the
                // expected value is built the same way from the ASCII bytes of "novo".
                var antiga = bll.ObterUltimaVersaoServer("1.0.0");
                Assert.Equal("1.2.0", antiga.Versao);
                Assert.Equal(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("novo")), antiga.ArquivoAtualizacaoBase64);
                // Asking from the newest version yields no package, and verification reports
                // IsUltimaVersao true only for 1.2.0.
                Assert.Null(bll.ObterUltimaVersaoServer("1.2.0").ArquivoAtualizacaoBase64);
                Assert.True(bll.VerificarUltimaVersaoServer("1.2.0").IsUltimaVersao);
                Assert.False(bll.VerificarUltimaVersaoServer("1.0.0").IsUltimaVersao);
                // A null version is expected to throw a plain Exception with this exact message.
                Assert.Equal("Versão não pode ser nulo.", Assert.Throws<Exception>(() => bll.VerificarUltimaVersaoServer(null)).Message);
            }
            finally
            {
                pasta.Delete(true);
            }
        }

        [Fact]
        public void BaseLocalGuardaVerificaERemoveAVersao()
        {
            Assert.True(bll.GravarArquivoAtualizaoBaseLocal(new INFOAtualizacao { Versao = "2.0.1", IsAtualizacaoObrigatoria = true, ArquivoAtualizacaoBase64 = "UEs=" }));
            // Asking from the older 2.0.0 returns the stored 2.0.1 record with the Base64 string
            // saved above.
            Assert.Equal("UEs=", bll.ObterUltimaVersaoBaseLocalServer("2.0.0").ArquivoAtualizacaoBase64);
            var verificada = bll.VerificarUltimaVersaoBaseLocalServer("2.0.1");
            Assert.True(verificada.IsUltimaVersao);
            // When the caller already has the stored version, verification expects an empty
            // package string, not null.
            Assert.Equal("", verificada.ArquivoAtualizacaoBase64);
            Assert.False(bll.VerificarUltimaVersaoBaseLocalServer("2.0.0").IsUltimaVersao);
            Assert.True(bll.RemoverArquivoAtualizaoBaseLocal());
            // After removal the lookup returns null and verification throws instead of reporting a
            // version.
            Assert.Null(bll.ObterUltimaVersaoBaseLocalServer("2.0.0"));
            Assert.Equal("Não foram encontradas versões para atualização", Assert.Throws<Exception>(() => bll.VerificarUltimaVersaoBaseLocalServer("2.0.0")).Message);
        }

        [Fact]
        public void InstalaOPacoteEIniciaOAtualizador()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var marcador = Path.Combine(baseDir, "atualizador-iniciado");
            // Clear any marker left by an earlier run so that only this run's updater can make the
            // final assertion pass.
            File.Delete(marcador);
            using (var zip = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream can still be read after the archive is
                // disposed; disposing the archive first finishes the zip, which ToArray then
                // captures.
                using (var arquivo = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    using (var escritor = new StreamWriter(arquivo.CreateEntry("leiame.txt").Open()))
                        escritor.Write("versao nova");
                    var entrada = arquivo.CreateEntry("appAtualizacao.exe");
                    // Puts the octal file mode 100755 (an executable regular file) in the high 16
                    // bits of the entry's external attributes, so the extracted script can be run.
                    entrada.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                    using (var escritor = new StreamWriter(entrada.Open()))
                        escritor.Write("#!/bin/sh\ntouch '" + marcador + "'\n");
                }
                bll.GravarArquivoAtualizacaoDisco(new INFOAtualizacao { ArquivoAtualizacaoBase64 = Convert.ToBase64String(zip.ToArray()) });
            }
            // Installing is expected to extract the package into an atualizacao folder under the
            // base directory and to remove the downloaded zip.
            bll.IniciarAtualizacaoLocal();
            Assert.Equal("versao nova", File.ReadAllText(Path.Combine(baseDir, "atualizacao", "leiame.txt")));
            Assert.False(File.Exists(baseDir + "atualizacao\\atualizacao.zip"));

            // The updater runs outside this call, so the test polls for the marker every 50 ms for
            // up to ten seconds.
            bll.AtualizarProgramaLocal();
            var relogio = Stopwatch.StartNew();
            while (!File.Exists(marcador) && relogio.ElapsedMilliseconds < 10000)
                Thread.Sleep(50);
            Assert.True(File.Exists(marcador));
        }
    }
}
