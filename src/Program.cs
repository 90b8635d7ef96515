/*
 * Sets the static connection selector, then runs FrmPrincipal as the message loop until
 * Application.Exit.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using DB;

namespace CARGARAPIDA
{
    static class Program
    {
        /// <summary>
        /// O ponto principal para o aplicativo.
        /// </summary>
        /// 
        [STAThread]
        static void Main()
        {
            // FrmPrincipal.AtualizarPromocao switches this to "2" only while downloading,
            // restoring "1" afterwards.
            ConexaoSql.SetarConexao = "1";

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmPrincipal());
        }
    }
}
