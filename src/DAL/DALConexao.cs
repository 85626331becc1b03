/*
 * Wraps Microsoft.Data.Sqlite for the DAL classes. Abrir opens a fresh connection to CaminhoBanco
 * and first runs the caller's CREATE TABLE IF NOT EXISTS, so the table exists before any query.
 * Executar and Consultar then run parameterized commands on that connection, and the caller
 * disposes it.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;

namespace DAL
{
    public static class DALConexao
    {
        /// <summary>
        /// Caminho do banco de dados local (SQLite).
        /// </summary>
        public static string CaminhoBanco { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Security.db");

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        internal static SqliteConnection Abrir(string sqlCriarTabela)
        {
            var conexao = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = CaminhoBanco }.ToString());
            conexao.Open();
            Executar(conexao, sqlCriarTabela);
            return conexao;
        }

        internal static int Executar(SqliteConnection conexao, string sql, params (string, object)[] parametros)
        {
            using (var comando = Comando(conexao, sql, parametros))
                return comando.ExecuteNonQuery();
        }

        /// <summary>
        /// Every row is mapped into the list before the reader is disposed, so ler must copy values
        /// out and not keep the reader.
        /// </summary>
        internal static List<T> Consultar<T>(SqliteConnection conexao, string sql, Func<SqliteDataReader, T> ler, params (string, object)[] parametros)
        {
            var lista = new List<T>();
            using (var comando = Comando(conexao, sql, parametros))
            using (var leitor = comando.ExecuteReader())
                while (leitor.Read())
                    lista.Add(ler(leitor));
            return lista;
        }

        internal static string Texto(SqliteDataReader leitor, int coluna)
        {
            // Gives null for a SQL NULL, where GetString alone would throw.
            return leitor.IsDBNull(coluna) ? null : leitor.GetString(coluna);
        }

        private static SqliteCommand Comando(SqliteConnection conexao, string sql, (string, object)[] parametros)
        {
            var comando = conexao.CreateCommand();
            comando.CommandText = sql;
            foreach (var (nome, valor) in parametros)
                comando.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
            return comando;
        }
    }
}
