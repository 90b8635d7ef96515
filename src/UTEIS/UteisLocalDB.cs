using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using DB;

namespace UTEIS
{
    /// <summary>
    /// Troca de dados entre o banco do servidor e o banco local do terminal
    /// </summary>
    public class UteisLocalDB
    {
        private static string ArquivoNotasErro = Application.StartupPath + @"\LogCargaRapidaErros.txt";

        /// <summary>
        /// Substitui as linhas de cada tabela local pelas do servidor, uma transacao por tabela
        /// </summary>
        /// <param name="condicao">filtro WHERE da leitura no servidor; "" carrega a tabela inteira</param>
        /// <param name="tabelas">nomes das tabelas</param>
        public static bool AtualizarTabelasLocais(string condicao, ArrayList tabelas)
        {
            return Executar("", delegate
            {
                ConexaoSql.SetarConexao = "1";
                using (SqlConnection servidor = new ConexaoSql().Open())
                {
                    ConexaoSql.SetarConexao = "2";
                    using (SqlConnection local = new ConexaoSql().Open())
                        foreach (string tabela in tabelas)
                            using (SqlTransaction tran = local.BeginTransaction())
                            {
                                new SqlCommand("DELETE FROM " + tabela, local, tran).ExecuteNonQuery();
                                CopiarLinhas(new SqlCommand("SELECT * FROM " + tabela + (condicao == "" ? "" : " WHERE " + condicao), servidor), tran, tabela);
                                tran.Commit();
                            }
                }
            });
        }

        /// <summary>
        /// Carga de precos do arquivo TXT (codigo;descricao;preco, preco com virgula decimal)
        /// na tabela PRODUTOS local: atualiza o codigo existente, inclui o novo
        /// </summary>
        public static bool CargaTXT_Produto(string caminho)
        {
            return Executar(caminho + ": ", delegate
            {
                ConexaoSql.SetarConexao = "2";
                using (SqlConnection local = new ConexaoSql().Open())
                using (SqlTransaction tran = local.BeginTransaction())
                {
                    foreach (string linha in File.ReadAllLines(caminho))
                    {
                        if (linha.Trim() == "")
                            continue;
                        string[] campos = linha.Split(';');
                        SqlCommand cmd = new SqlCommand("UPDATE PRODUTOS SET DESCRICAO = @DESCRICAO, PRECO = @PRECO WHERE CODIGO = @CODIGO", local, tran);
                        cmd.Parameters.AddWithValue("@CODIGO", campos[0].Trim());
                        cmd.Parameters.AddWithValue("@DESCRICAO", campos[1].Trim());
                        cmd.Parameters.AddWithValue("@PRECO", decimal.Parse(campos[2], new CultureInfo("pt-BR")));
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            cmd.CommandText = "INSERT INTO PRODUTOS (CODIGO, DESCRICAO, PRECO) VALUES (@CODIGO, @DESCRICAO, @PRECO)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            });
        }

        /// <summary>
        /// Copia cada venda local ainda nao enviada, com seus itens, para o servidor e a marca
        /// como enviada; cada venda numa transacao no servidor e outra no banco local
        /// </summary>
        public static bool EnviarVendasServidor()
        {
            return Executar("", delegate
            {
                ConexaoSql.SetarConexao = "2";
                using (SqlConnection local = new ConexaoSql().Open())
                {
                    ConexaoSql.SetarConexao = "1";
                    using (SqlConnection servidor = new ConexaoSql().Open())
                    {
                        List<int> pendentes = new List<int>();
                        using (SqlDataReader dr = new SqlCommand("SELECT ID_VENDA FROM VENDAS WHERE ENVIADA = 0", local).ExecuteReader())
                            while (dr.Read())
                                pendentes.Add(dr.GetInt32(0));

                        foreach (int venda in pendentes)
                            using (SqlTransaction tranLocal = local.BeginTransaction())
                            using (SqlTransaction tranServidor = servidor.BeginTransaction())
                            {
                                Venda(tranLocal, "UPDATE VENDAS SET ENVIADA = 1 WHERE ID_VENDA = @ID_VENDA", venda).ExecuteNonQuery();
                                CopiarLinhas(Venda(tranLocal, "SELECT * FROM VENDAS WHERE ID_VENDA = @ID_VENDA", venda), tranServidor, "VENDAS");
                                CopiarLinhas(Venda(tranLocal, "SELECT * FROM VENDAS_ITENS WHERE ID_VENDA = @ID_VENDA", venda), tranServidor, "VENDAS_ITENS");
                                tranServidor.Commit();
                                tranLocal.Commit();
                            }
                    }
                }
            });
        }

        // Roda a acao; um erro vai para o log e da false. A conexao volta sempre ao servidor ("1").
        private static bool Executar(string contexto, Action acao)
        {
            try
            {
                acao();
                return true;
            }
            catch (Exception ee)
            {
                UteisForms.ArquivoLog(ArquivoNotasErro, contexto + ee.Message);
                return false;
            }
            finally
            {
                ConexaoSql.SetarConexao = "1";
            }
        }

        private static SqlCommand Venda(SqlTransaction tran, string sql, int idVenda)
        {
            SqlCommand cmd = new SqlCommand(sql, tran.Connection, tran);
            cmd.Parameters.AddWithValue("@ID_VENDA", idVenda);
            return cmd;
        }

        /// <summary>
        /// Insere na tabela de destino, dentro da transacao, cada linha lida pela consulta
        /// </summary>
        private static void CopiarLinhas(SqlCommand consulta, SqlTransaction destino, string tabela)
        {
            using (SqlDataReader dr = consulta.ExecuteReader())
                while (dr.Read())
                {
                    SqlCommand cmd = new SqlCommand("", destino.Connection, destino);
                    string colunas = "", valores = "";
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        colunas += (i > 0 ? ", " : "") + dr.GetName(i);
                        valores += (i > 0 ? ", " : "") + "@p" + i;
                        cmd.Parameters.AddWithValue("@p" + i, dr.GetValue(i));
                    }
                    cmd.CommandText = "INSERT INTO " + tabela + " (" + colunas + ") VALUES (" + valores + ")";
                    cmd.ExecuteNonQuery();
                }
        }
    }
}
