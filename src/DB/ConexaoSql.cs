using System.Configuration;
using System.Data.SqlClient;

namespace DB
{
    /// <summary>
    /// Conexao com o banco de dados, conforme SetarConexao:
    /// "1" banco do servidor, "2" banco local do terminal (App.config)
    /// </summary>
    public class ConexaoSql
    {
        public static string SetarConexao = "1";
        private SqlConnection conn;

        /// <summary>
        /// Abre a conexao escolhida por SetarConexao neste momento
        /// </summary>
        public SqlConnection Open()
        {
            conn = new SqlConnection(ConfigurationManager.ConnectionStrings[SetarConexao == "2" ? "local" : "servidor"].ConnectionString);
            conn.Open();
            return conn;
        }

        public void Close()
        {
            conn.Close();
        }
    }
}
