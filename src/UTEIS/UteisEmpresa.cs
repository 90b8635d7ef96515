/*
 * Confirms that a company id has a row in table EMPRESA by throwing when none matches; the static
 * IdEmpresa is the company whose settings UteisForms.ConfiguracoesSistema loads.
 */
using System;
using System.Data.SqlClient;

namespace UTEIS
{
    public class UteisEmpresa
    {
        public static int IdEmpresa;
        private SqlConnection conn;

        public UteisEmpresa(SqlConnection conn)
        {
            this.conn = conn;
        }

        /// <summary>
        /// Le a empresa na tabela EMPRESA; sem ela lanca uma excecao
        /// </summary>
        public void LocalizarDados(int idEmpresa)
        {
            SqlCommand cmd = new SqlCommand("SELECT * FROM EMPRESA WHERE ID_EMPRESA = @ID_EMPRESA", conn);
            cmd.Parameters.AddWithValue("@ID_EMPRESA", idEmpresa);
            // Columns are never read; only whether a first row exists matters.
            using (SqlDataReader dr = cmd.ExecuteReader())
                if (!dr.Read())
                    throw new Exception("Empresa " + idEmpresa + " não encontrada na tabela EMPRESA.");
        }
    }
}
