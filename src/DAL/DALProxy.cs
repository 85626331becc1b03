/*
 * Keeps one proxy configuration in SQLite. Saving deletes every existing row and then inserts the
 * new one. Reading maps the first row by column position and gives null when the table is empty,
 * which BLLProxy takes as meaning no proxy.
 */
using INFO;
using System.Linq;

namespace DAL
{
    public class DALProxy
    {
        /// <summary>
        /// Column order matters because the INSERT lists no columns and the read uses SELECT * with
        /// indexes 0 to 8; a new column must keep both in step.
        /// </summary>
        private const string Tabela = "CREATE TABLE IF NOT EXISTS proxy (id_proxy TEXT, proxy_sistema INTEGER NOT NULL, proxy_manual INTEGER NOT NULL, http TEXT, porta TEXT, "
            + "autenticacao_proxy INTEGER NOT NULL, usuario TEXT, senha TEXT, nao_utilizar_proxy_enderecos TEXT)";

        public bool InserirConfiguracaoProxy(INFOProxy proxy)
        {
            using (var conexao = DALConexao.Abrir(Tabela))
            {
                DALConexao.Executar(conexao, "DELETE FROM proxy");
                // The bool fields are stored as integers. usuario and senha are kept as received,
                // and BLLProxy decrypts them on read, so they are expected here already encrypted.
                return DALConexao.Executar(conexao, "INSERT INTO proxy VALUES (@id, @sistema, @manual, @http, @porta, @autenticacao, @usuario, @senha, @enderecos)",
                    ("@id", proxy.IdProxy), ("@sistema", proxy.IsProxySistema), ("@manual", proxy.IsProxyManual), ("@http", proxy.HTTP), ("@porta", proxy.Porta),
                    ("@autenticacao", proxy.IsAutenticacaoProxy), ("@usuario", proxy.Usuario), ("@senha", proxy.Senha), ("@enderecos", proxy.NaoUtilizarProxyEnderecos)) > 0;
            }
        }

        public INFOProxy BuscarConfiguracaoProxy()
        {
            using (var conexao = DALConexao.Abrir(Tabela))
                return DALConexao.Consultar(conexao, "SELECT * FROM proxy", l => new INFOProxy
                {
                    IdProxy = DALConexao.Texto(l, 0), IsProxySistema = l.GetBoolean(1), IsProxyManual = l.GetBoolean(2), HTTP = DALConexao.Texto(l, 3), Porta = DALConexao.Texto(l, 4),
                    IsAutenticacaoProxy = l.GetBoolean(5), Usuario = DALConexao.Texto(l, 6), Senha = DALConexao.Texto(l, 7), NaoUtilizarProxyEnderecos = DALConexao.Texto(l, 8)
                }).FirstOrDefault();
        }
    }
}
