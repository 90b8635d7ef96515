using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using UTEIS;
using POJOS;
using DAO;
using System.Collections;
using DB;
using System.Xml;

namespace CARGARAPIDA
{
    /// <summary>
    /// Tela Principal do sistema
    /// </summary>
    public partial class FrmPrincipal : Form
    {
        #region Atributos da Classe

      
        //Parametros de conexao
        private SqlTransaction tran;
        private SqlConnection conn;
        private string caminho_carga_produto = "";
        private int IdEmpresaPadrao;
        //Diretorio dos Aquivos de notas
        private string ArquivoConfigXML = Application.StartupPath + @"\config.xml";
        private string ArquivoNotasErro = Application.StartupPath + @"\LogCargaRapidaErros.txt";
        private string ArquivoVendaTXT = Application.StartupPath + @"\venda_temp\";
        private string ArquivoCargaTXT = Application.StartupPath + @"\carga_produto\";
        private string tipoConexao_arqXML = "1";

        private ConexaoSql conexaoSQL = new ConexaoSql();
        private int TempoConsulta;
        int i = 1;
       
        #endregion

        #region Construtor da Classe
        
        //Inicialização dos componenetes da tela
        public FrmPrincipal()
        {
            InitializeComponent();
        }
        #endregion

        #region MetodosBasicos

        /// <summary>
        /// Carrega os dados da empresa no sistema
        /// </summary>
        /// <param name="IdEmpresa">Id da empresa</param>
        public void CarregaDadosEmpresa(int IdEmpresa)
        {
            try
            {
                ConexaoSql conexao = new ConexaoSql();
                using (SqlConnection conn = conexao.Open())
                {
                    UteisEmpresa uteis = new UteisEmpresa(conn);
                    uteis.LocalizarDados(IdEmpresa);
                    conexao.Close();
                }
            }
            catch (Exception ee)
            {
                UteisForms.ArquivoLog(ArquivoNotasErro, ee.Message);
            }
        }
        /// <summary>
        /// Verifica se tem atualizações de promocao na scantech
        /// Caso tenha faz o download
        /// </summary>
        private void AtualizarPromocao()
        {
            // Connection type "1" from config.xml skips the promotion download entirely.
            if (tipoConexao_arqXML == "1")
                return;

            UteisScanTech cs = new UteisScanTech();

            string login = ConfiguracaoSistema.scantech_login;
            string senha = ConfiguracaoSistema.scantech_senha;
            Int32 empresa = Convert.ToInt32(ConfiguracaoSistema.scantech_codigo_empresa);
            Int32 local = Convert.ToInt32(ConfiguracaoSistema.scantech_codigo_local);


            try
            {
                // The promotion tables are downloaded with the connection switched to the local
                // database; the finally block puts it back to the server connection even when a
                // download throws, because other code reads this static setting.
                ConexaoSql.SetarConexao = "2"; //local
                cs.BaixarTabelas(login, senha, empresa, local);
                cs.BaixarTabelasRejeitadas(login, senha, empresa, local);
                ConexaoSql.SetarConexao = "1"; //servidor

            }
            catch (Exception ee)
            {
                UteisForms.ArquivoLog(ArquivoNotasErro, ee.Message);

            }
            finally
            {
                ConexaoSql.SetarConexao = "1";
            }
        }
        #endregion

        #region MetodosEventos

        /// <summary>
        /// Evento de inicialização da tela principal do sistema
        /// cria as pastas necessarias para o sistema
        /// caso o arquivo com os erros do sistema na pasta exista o delete
        /// carrega as configurações do arquivo config.xml
        /// Carrega o IdEmpresaPadrao do config.xml
        /// Carrega as configuracoes do sistema
        /// Carrega a empresa padrao
        /// Verifica qual empresa esta cadastrada no sistema de promocao
        /// Verifica o parametro que informa o tempo de consulta de carga de preco
        /// </summary>
        /// <param name="sender">objecto</param>
        /// <param name="e">evento</param>
        private void FrmPrincipal_Load(object sender, EventArgs e)
        {
            try
            {
                UteisForms.CriarPasta(ArquivoCargaTXT);
                UteisForms.CriarPasta(ArquivoVendaTXT);
                // The error log is cleared at each start, so it only holds errors from the current
                // run.
                if (File.Exists(ArquivoNotasErro)) // caso o arquivo exista
                    File.Delete(ArquivoNotasErro); // elimina o arquivo para recriar no final

                // On a missing or unreadable config.xml the application exits before any database
                // access.
                if (!this.carregaArquivoIni()) //carrega o config.xml
                {
                    Application.Exit();
                    return;
                }

                UteisEmpresa.IdEmpresa = IdEmpresaPadrao; //empresa padrao do config.xml
                UteisForms.ConfiguracoesSistema();// configuracao do sistema
                CarregaDadosEmpresa(UteisEmpresa.IdEmpresa); // carrega a empresa
                // The promotion download runs only when a login is configured.
                if(ConfiguracaoSistema.scantech_login != "" && ConfiguracaoSistema.scantech_login != "")
                   AtualizarPromocao();//valida se possui atualizações no sistema de promocao

                // The window starts minimized and hidden from the taskbar; it is reached through
                // the tray icon menu.
                this.WindowState = FormWindowState.Minimized;
                this.ShowInTaskbar = false;

                // The load interval and load path are read per company from the database after the
                // company id from config.xml has been set.
                using (SqlConnection conn = new ConexaoSql().Open())
                {
                    DAO.ConfiguracaoSistemaDAO configuracaoSistemaDB = new DAO.ConfiguracaoSistemaDAO(conn);
                    IList<POJOS.ConfiguracaoSistema> ListaConfiguracao = configuracaoSistemaDB.TodosRegistros(UteisEmpresa.IdEmpresa);
                    foreach (POJOS.ConfiguracaoSistema conf in ListaConfiguracao)
                    {
                        if (conf.Parametro.Trim() == "tempo_carga_produtos")
                            TempoConsulta = System.Convert.ToInt32(conf.ValorParametro);

                        if (conf.Parametro.Trim() == "caminho_carga_produtos")
                            caminho_carga_produto = conf.ValorParametro;
                    }
                }
                // TempoConsulta is in milliseconds as read from the tempo_carga_produtos parameter,
                // e.g. 60000 gives one pass per minute; if the parameter is absent it stays 0, and
                // Interval rejects values below 1 with an exception that the catch below handles.
                timeNFCe.Interval = TempoConsulta;
            }
            catch (Exception ee)
            {
                // Any startup failure is logged and closes the application, so the timer is never
                // started.
                UteisForms.ArquivoLog(ArquivoNotasErro, ee.Message);
                Application.Exit();
                return;
            }


            timeNFCe.Enabled = true;
        }
        /// <summary>
        /// Evento do timer, faz a chmada do metodo verificaArquivos.
        /// </summary>
        /// <param name="sender">objeto</param>
        /// <param name="e">EventArgs</param>
        private void timeNFCe_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while a pass runs so a slow load or send cannot be re-entered
            // by the next tick; it is restarted even after a pass that logged errors, because
            // verificaArquivos never throws.
            timeNFCe.Enabled = false;
            verificaArquivos();
            timeNFCe.Enabled = true;
        }
        /// <summary>
        /// Executa a carga rapida conforme o final do nome do arquivo no caminho especificado
        /// TXT - carrega a tabela de produtos auxiliar
        /// PROD - carrega a tabela produtos
        /// EMP - carrega a tabela empresa
        /// CLI - carrega a tabela clientes
        /// CONF - carrega a tabela config
        /// </summary>
        /// <param name="CaminhoArquivo">Caminho completo</param>
        /// <returns></returns>
        private bool cargaRapida(string CaminhoArquivo)
        {
            bool FlgOk = true;
            try
            {
                ArrayList listaCarga = new ArrayList();
                // A name ending in TXT queues PRODUTOS_AUX and then runs the text load below as
                // well, so TXT is checked apart from the else-if chain that follows.
                if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 3, 3) == "TXT")
                    listaCarga.Add("PRODUTOS_AUX");

                // Matching is by the last characters of the full path, case-sensitive, so "x.prod"
                // matches nothing; a path shorter than four characters makes Substring throw,
                // which the catch turns into a failed load.
                if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 4, 4) == "PROD")
                    listaCarga.Add("PRODUTOS");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 3, 3) == "EMP")
                    listaCarga.Add("EMPRESA");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 4, 4) == "CONF")
                    listaCarga.Add("CONFIG");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 3, 3) == "CLI")
                    listaCarga.Add("CLIENTES");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 3, 3) == "LOG")
                    listaCarga.Add("LOGIN");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 4, 4) == "IBPT")
                    listaCarga.Add("TAB_IBPT");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 4, 4) == "TERM")
                    listaCarga.Add("TERMINAIS");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 4, 4) == "PROM")
                    listaCarga.Add("PROMOCAO");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 3, 3) == "EAN")
                    listaCarga.Add("EAN");
                else if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 2, 2) == "FP")
                    listaCarga.Add("FORMAPAGAMENTO");

                // A file whose ending matches no suffix queues nothing and keeps FlgOk true, so it
                // is still deleted after this returns.
                if (listaCarga.Count > 0)
                FlgOk = UteisLocalDB.AtualizarTabelasLocais("",listaCarga);


                // This result overwrites the flag from the table refresh above, so for TXT files
                // only the text load decides whether the file is deleted.
                if (CaminhoArquivo.Substring(CaminhoArquivo.Length - 3, 3) == "TXT")
                    FlgOk = UteisLocalDB.CargaTXT_Produto(CaminhoArquivo);


                DateTime dtCarga = DateTime.Now;
                ListCarga.Items.Add("Ultima Carga: " + dtCarga.ToString());
                ListCarga.SelectedIndex = ListCarga.Items.Count - 1;

                if (!FlgOk)
                {
                    ListCarga.Items.Add("ERRO na Carga: " + dtCarga.ToString());
                    ListCarga.SelectedIndex = ListCarga.Items.Count - 1;
                }
                
            }
            catch (Exception ee)
            {
                FlgOk = false;
                UteisForms.ArquivoLog(ArquivoNotasErro, ee.Message);
            }

            return FlgOk;
        }
        /// <summary>
        /// Verifica se existe vendas pendentes de envio para o servidor
        /// caso exista realiza o envio das vendas
        /// </summary>
        /// <returns></returns>
        private bool EnviarVendas()
        {
            bool FlgOk = true;
            try
            {
                DateTime dtCarga = DateTime.Now;
                ListCarga.Items.Add("Envio Venda Servidor : " + dtCarga.ToString());
                ListCarga.SelectedIndex = ListCarga.Items.Count - 1;
                FlgOk = UteisLocalDB.EnviarVendasServidor();
                if (!FlgOk)
                {
                    ListCarga.Items.Add("ERRO NO ENVIO  : " + dtCarga.ToString());
                }

            }
            catch (Exception ee)
            {
                UteisForms.ArquivoLog(ArquivoNotasErro, ee.Message);
                return false;
            }

            return FlgOk;
        }
        /// <summary>
        /// Metodo que verifica se algum arquivo no caminho especificado
        /// se existir chama o metodo que vai realizar a carga rapida
        /// após realizado com sucesso apaga o arquivo do diretorio
        /// </summary>
        public void verificaArquivos()
        {
            try
            {
                if (ArquivoCargaTXT!="")
                {
                    string[] arquivosCargaTXT = Directory.GetFiles(ArquivoCargaTXT, "*.*", SearchOption.AllDirectories);

                    foreach (string arquivo in arquivosCargaTXT)
                    {

                        if (File.Exists(arquivo)) // caso o arquivo exista
                        {
                            // A file is deleted only after its load succeeds, so a failing file is
                            // retried on every tick.
                            if (cargaRapida(arquivo))
                            {
                                File.Delete(arquivo); // elimina o arquivo
                            }
                        }

                    }
                }
                // Each file in the sales folder triggers a full send of pending sales; the file is
                // deleted only when that send reports success, so a failed send is retried on the
                // next tick.
                string[] arquivosVendaTXT = Directory.GetFiles(ArquivoVendaTXT, "*.*", SearchOption.AllDirectories);

                foreach (string arquivo in arquivosVendaTXT)
                {

                    if (File.Exists(arquivo)) // caso o arquivo exista
                    {
                        if (EnviarVendas())
                        {
                            File.Delete(arquivo); // elimina o arquivo
                        }
                    }

                }

            }
            catch (Exception ee)
            {
                UteisForms.ArquivoLog(ArquivoNotasErro, ee.Message);

            }
        }
        /// <summary>
        /// Evento do formulario, faz o esconde do formulario no resize
        /// </summary>
        /// <param name="sender">objeto</param>
        /// <param name="e">EventArgs</param>
        private void FrmPrincipal_Resize(object sender, EventArgs e)
        {
            // Minimizing hides the form, leaving only the tray icon.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
            }
        }
        /// <summary>
        /// Evento do menu do notifyIcon (mostra o formulario caso estiver oculto)
        /// </summary>
        /// <param name="sender">objeto</param>
        /// <param name="e">EventArgs</param>
        private void restaurarToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
        }
        /// <summary>
        /// Evento para fechar a aplicacao no menu do notifyicone
        /// </summary>
        /// <param name="sender">objeto</param>
        /// <param name="e">evento</param>
        private void fecharAplicaçãoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
        /// <summary>
        /// Evento do menu minimizar do notifyicone
        /// </summary>
        /// <param name="sender">objeto</param>
        /// <param name="e">evento</param>
        private void mimimizarToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void FrmPrincipal_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape hides the window instead of closing the application.
            if (e.KeyCode == Keys.Escape)
            {
                this.Hide();
            }
            
        }

        private bool carregaArquivoIni()
        {
            try
            {
                if (!File.Exists(ArquivoConfigXML))// caso o arquivo nao exista
                {
                    MessageBox.Show("Ocorreu um erro ao tentar abrir o CARGARÁPIDA" + "\nArquivo config.xml não foi encontrado.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return false;
                }

                XmlDocument xDoc = new XmlDocument();
                // External entities and DTDs referenced by config.xml are not resolved.
                xDoc.XmlResolver = null;
                xDoc.Load(ArquivoConfigXML);
                // config.xml must have a Config root whose first child is the connection type and
                // second child the default company id; a missing node or a non-numeric id throws
                // to the caller.
                tipoConexao_arqXML = xDoc.SelectSingleNode("Config").ChildNodes[0].InnerText;//obtem o tipo de conexao
                IdEmpresaPadrao = Convert.ToInt32(xDoc.SelectSingleNode("Config").ChildNodes[1].InnerText);//obtem a empresa padrao
            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }
        #endregion

    }
}
