using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Text;
using DB;

namespace UTEIS
{
    /// <summary>
    /// Download das promocoes do servico de promocoes (endereco em scantech_url no App.config)
    /// para a tabela PROMOCAO_SCANTECH do banco da conexao atual
    /// </summary>
    public class UteisScanTech
    {
        /// <summary>
        /// Baixa as promocoes da empresa e do local; retorna se baixou alguma
        /// </summary>
        public bool BaixarTabelas(string login, string senha, int empresa, int local)
        {
            string[] promocoes = Consultar("promocoes", login, senha, empresa, local);
            using (SqlConnection conn = new ConexaoSql().Open())
            using (SqlTransaction tran = conn.BeginTransaction())
            {
                foreach (string linha in promocoes)
                {
                    string[] campos = linha.Split(';'); // id;descricao;codigo;preco
                    SqlCommand cmd = new SqlCommand("DELETE FROM PROMOCAO_SCANTECH WHERE ID_PROMOCAO = @ID_PROMOCAO", conn, tran);
                    cmd.Parameters.AddWithValue("@ID_PROMOCAO", int.Parse(campos[0]));
                    cmd.Parameters.AddWithValue("@DESCRICAO", campos[1]);
                    cmd.Parameters.AddWithValue("@CODIGO", campos[2]);
                    cmd.Parameters.AddWithValue("@PRECO", decimal.Parse(campos[3], CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO PROMOCAO_SCANTECH (ID_PROMOCAO, DESCRICAO, CODIGO, PRECO) VALUES (@ID_PROMOCAO, @DESCRICAO, @CODIGO, @PRECO)";
                    cmd.ExecuteNonQuery();
                }
                tran.Commit();
            }
            return promocoes.Length > 0;
        }

        /// <summary>
        /// Remove da tabela as promocoes que o servico informa como rejeitadas
        /// </summary>
        public void BaixarTabelasRejeitadas(string login, string senha, int empresa, int local)
        {
            string[] rejeitadas = Consultar("rejeitadas", login, senha, empresa, local);
            using (SqlConnection conn = new ConexaoSql().Open())
                foreach (string linha in rejeitadas)
                {
                    SqlCommand cmd = new SqlCommand("DELETE FROM PROMOCAO_SCANTECH WHERE ID_PROMOCAO = @ID_PROMOCAO", conn);
                    cmd.Parameters.AddWithValue("@ID_PROMOCAO", int.Parse(linha.Split(';')[0]));
                    cmd.ExecuteNonQuery();
                }
        }

        // Uma promocao por linha; um login recusado ou o servico fora do ar lancam WebException.
        private static string[] Consultar(string recurso, string login, string senha, int empresa, int local)
        {
            using (WebClient web = new WebClient())
            {
                web.Credentials = new NetworkCredential(login, senha);
                web.Encoding = Encoding.UTF8;
                string resposta = web.DownloadString(ConfigurationManager.AppSettings["scantech_url"] + recurso + "?empresa=" + empresa + "&local=" + local);
                return resposta.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
