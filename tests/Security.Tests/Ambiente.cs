/*
 * Runs before any test: gives the data layer a new temporary database file, deleted when the
 * process exits, and runs test collections one at a time since tests change shared static state.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    internal static class Ambiente
    {
        [ModuleInitializer]
        internal static void Iniciar()
        {
            DAL.DALConexao.CaminhoBanco = NovoBanco();
        }

        internal static string NovoBanco()
        {
            var banco = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N") + ".db");
            AppDomain.CurrentDomain.ProcessExit += (origem, evento) => File.Delete(banco);
            return banco;
        }
    }
}
