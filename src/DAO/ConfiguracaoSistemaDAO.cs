/*
 * Reads every PARAMETRO and VALOR row of table CONFIG for one company into a list, over a
 * connection the caller opens and closes; UteisForms.ConfiguracoesSistema then looks values up by
 * name in that list.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using POJOS;

namespace DAO
{
    /// <summary>
    /// Acesso a tabela CONFIG (parametros do sistema por empresa)
    /// </summary>
    public class ConfiguracaoSistemaDAO
    {
        private SqlConnection conn;

        public ConfiguracaoSistemaDAO(SqlConnection conn)
        {
            this.conn = conn;
        }

        /// <summary>
        /// Todos os parametros da empresa
        /// </summary>
        public IList<ConfiguracaoSistema> TodosRegistros(int idEmpresa)
        {
            IList<ConfiguracaoSistema> lista = new List<ConfiguracaoSistema>();
            SqlCommand cmd = new SqlCommand("SELECT PARAMETRO, VALOR FROM CONFIG WHERE ID_EMPRESA = @ID_EMPRESA", conn);
            cmd.Parameters.AddWithValue("@ID_EMPRESA", idEmpresa);
            // A NULL VALOR becomes "", so no entry carries a null value; the reader is closed
            // before the list is returned.
            using (SqlDataReader dr = cmd.ExecuteReader())
                while (dr.Read())
                    lista.Add(new ConfiguracaoSistema { Parametro = dr.GetString(0), ValorParametro = dr.IsDBNull(1) ? "" : dr.GetString(1) });
            return lista;
        }
    }
}
