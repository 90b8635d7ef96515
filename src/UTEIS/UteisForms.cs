/*
 * Static helpers for folders, for a log that gains one timestamped line per call, and for copying
 * four scantech_* settings of company UteisEmpresa.IdEmpresa into ConfiguracaoSistema's static
 * fields, read from whichever database ConexaoSql.SetarConexao selects when the call opens its
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using DAO;
using DB;
using POJOS;

namespace UTEIS
{
    public class UteisForms
    {
        public static void CriarPasta(string caminho)
        {
            Directory.CreateDirectory(caminho);
        }

        /// <summary>
        /// Acrescenta uma linha datada ao arquivo de log de erros
        /// </summary>
        public static void ArquivoLog(string arquivo, string mensagem)
        {
            File.AppendAllText(arquivo, DateTime.Now + " - " + mensagem + Environment.NewLine);
        }

        /// <summary>
        /// Carrega as configuracoes scantech_* da empresa UteisEmpresa.IdEmpresa
        /// </summary>
        public static void ConfiguracoesSistema()
        {
            // Closes the connection even on failure; a failing query throws before any field is
            // set.
            using (SqlConnection conn = new ConexaoSql().Open())
            {
                IList<ConfiguracaoSistema> lista = new ConfiguracaoSistemaDAO(conn).TodosRegistros(UteisEmpresa.IdEmpresa);
                ConfiguracaoSistema.scantech_login = Valor(lista, "scantech_login");
                ConfiguracaoSistema.scantech_senha = Valor(lista, "scantech_senha");
                ConfiguracaoSistema.scantech_codigo_empresa = Valor(lista, "scantech_codigo_empresa");
                ConfiguracaoSistema.scantech_codigo_local = Valor(lista, "scantech_codigo_local");
            }
        }

        private static string Valor(IList<ConfiguracaoSistema> lista, string parametro)
        {
            // The first entry whose trimmed Parametro equals the name exactly, case included,
            // wins; with no match "" is returned, the same as a stored empty value.
            foreach (ConfiguracaoSistema conf in lista)
                if (conf.Parametro.Trim() == parametro)
                    return conf.ValorParametro;
            return "";
        }
    }
}
