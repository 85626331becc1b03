/*
 * Stores update records in the SQLite table atualizacao, which is created if missing on every
 * open. Records are listed newest first, inserted one at a time or all deleted.
 */
using INFO;
using System.Collections.Generic;

namespace DAL
{
    public class DALAtualizacaoAutomatica
    {
        private const string Tabela = "CREATE TABLE IF NOT EXISTS atualizacao (versao TEXT NOT NULL, atualizacao_obrigatoria INTEGER NOT NULL, arquivo_base64 TEXT)";

        public List<INFOAtualizacao> ListarAtualizacao()
        {
            // Descending rowid puts the most recently inserted record at index 0.
            using (var conexao = DALConexao.Abrir(Tabela))
                return DALConexao.Consultar(conexao, "SELECT versao, atualizacao_obrigatoria, arquivo_base64 FROM atualizacao ORDER BY rowid DESC",
                    l => new INFOAtualizacao { Versao = l.GetString(0), IsAtualizacaoObrigatoria = l.GetBoolean(1), ArquivoAtualizacaoBase64 = DALConexao.Texto(l, 2) });
        }

        public bool RemoverTodasAtualizacoes()
        {
            // Returns true whether or not any rows were deleted.
            using (var conexao = DALConexao.Abrir(Tabela))
                DALConexao.Executar(conexao, "DELETE FROM atualizacao");
            return true;
        }

        public bool InserirAtualizacao(INFOAtualizacao atualizacao)
        {
            // Returns true when one row was inserted; the bool flag is stored as an integer and
            // read back with GetBoolean.
            using (var conexao = DALConexao.Abrir(Tabela))
                return DALConexao.Executar(conexao, "INSERT INTO atualizacao (versao, atualizacao_obrigatoria, arquivo_base64) VALUES (@versao, @obrigatoria, @arquivo)",
                    ("@versao", atualizacao.Versao), ("@obrigatoria", atualizacao.IsAtualizacaoObrigatoria), ("@arquivo", atualizacao.ArquivoAtualizacaoBase64)) > 0;
        }
    }
}
