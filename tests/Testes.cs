/*
 * Exercises the program through FrmPrincipal and its timer handler against three processes started
 * once for the fixture: TdsSqlite on ports 14341 and 14342 serving servidor.db and local.db, and
 * ScanTechStub on 18081 serving promocoes.txt to login loja. Before every test Limpar resets both
 * databases, the log, the watched folders and config.xml, so tests share no state. Private form
 * members are reached by reflection, and query results are compared as strings built by Sql.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CARGARAPIDA;
using DB;
using NUnit.Framework;

// The jobs through the program's own form and classes, against the stand-ins of stubs/ on fresh
// SQLite files, on a display. Application.StartupPath is the runner's folder (tests/bin).
[TestFixture]
public class Testes
{
    /// <summary>
    /// Data files, the log and the watched folders are all placed here, beside the program's own
    /// Application.StartupPath.
    /// </summary>
    static readonly string Pasta = Application.StartupPath + "/";
    static readonly string Stubs = AppDomain.CurrentDomain.BaseDirectory + "../../stubs/bin/";
    static readonly string Log = Pasta + "LogCargaRapidaErros.txt";
    Process servidor, local, scantech;

    [TestFixtureSetUp]
    public void IniciarStubs()
    {
        // Without these files TdsSqlite creates new ones and runs the schema script on them; it
        // runs the script only for a file that did not exist.
        File.Delete(Pasta + "servidor.db");
        File.Delete(Pasta + "local.db");
        // Fields are empresa;local;rejeitada;id;descricao;codigo;preco: for company 10, store 1
        // the service lists 101, 102 and 103, with only 103 rejected, while 104 belongs to store 2
        // and is never served here.
        File.WriteAllLines(Pasta + "promocoes.txt", new[] { "10;1;0;101;ARROZ PROMO;1;19.90", "10;1;0;102;FEIJAO PROMO;2;7.50", "10;1;1;103;CAFE PROMO;3;12.00", "10;2;0;104;OUTRA LOJA;4;1.00" });
        servidor = Stub("TdsSqlite.exe 14341 servidor.db ../../src/schema.sql", 14341);
        local = Stub("TdsSqlite.exe 14342 local.db ../../src/schema.sql", 14342);
        scantech = Stub("ScanTechStub.exe 18081 promocoes.txt loja segredo", 18081);
    }

    [TestFixtureTearDown]
    public void PararStubs()
    {
        foreach (Process p in new[] { servidor, local, scantech })
            if (!p.HasExited)
                p.Kill();
    }

    [SetUp]
    public void Limpar()
    {
        foreach (string tabela in new[] { "EMPRESA", "CONFIG", "PRODUTOS", "PRODUTOS_AUX", "PROMOCAO_SCANTECH", "VENDAS", "VENDAS_ITENS" })
            foreach (string banco in new[] { "servidor", "local" })
                Sql(banco, "DELETE FROM " + tabela);
        File.Delete(Log);
        foreach (string pasta in new[] { "carga_produto", "venda_temp" })
        {
            if (Directory.Exists(Pasta + pasta))
                Directory.Delete(Pasta + pasta, true);
            Directory.CreateDirectory(Pasta + pasta);
        }
        Config("1", "1");
        Sql("servidor", "INSERT INTO EMPRESA VALUES (1, 'LOJA', '')");
        // Each row is company id, parameter and value; both companies get tempo_carga_produtos
        // 5000, the interval the first test expects on the timer, so the missing-company test
        // still starts it.
        Sql("servidor", "INSERT INTO CONFIG VALUES (1, 'tempo_carga_produtos', '5000'), (2, 'tempo_carga_produtos', '5000')");
    }

    Process Stub(string argumentos, int porta)
    {
        // Runs under mono with Pasta as the working folder, so relative names in the arguments
        // resolve there, then tries the port up to 100 times, 100 ms apart, and returns the
        // process even if none connects.
        Process p = Process.Start(new ProcessStartInfo("mono", Stubs + argumentos) { UseShellExecute = false, WorkingDirectory = Pasta });
        for (int i = 0; i < 100; i++)
            try { new TcpClient("127.0.0.1", porta).Close(); break; }
            catch (SocketException) { System.Threading.Thread.Sleep(100); }
        return p;
    }

    // Runs the SQL on "servidor" or "local" and gives its rows as "a|b;a|b;".
    static string Sql(string banco, string sql)
    {
        string linhas = "";
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[banco].ConnectionString))
        {
            conn.Open();
            // The invariant culture gives decimals a point and puts the month first in dates, as
            // the expected strings are written; scale follows the column, so 21.9 stored in PRECO
            // reads back as 21.90.
            using (SqlDataReader dr = new SqlCommand(sql, conn).ExecuteReader())
                while (dr.Read())
                    for (int i = 0; i < dr.FieldCount; i++)
                        linhas += Convert.ToString(dr.GetValue(i), CultureInfo.InvariantCulture) + (i < dr.FieldCount - 1 ? "|" : ";");
        }
        return linhas;
    }

    static void Config(string tipo, string empresa)
    {
        File.WriteAllText(Pasta + "config.xml", "<Config><Tipo>" + tipo + "</Tipo><Empresa>" + empresa + "</Empresa></Config>");
    }

    static object Campo(FrmPrincipal form, string nome)
    {
        return typeof(FrmPrincipal).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    // The form without its tray icon: under Mono an icon left to the finalizer hangs the runner's exit.
    static FrmPrincipal Novo()
    {
        FrmPrincipal form = new FrmPrincipal();
        ((NotifyIcon)Campo(form, "notifyIcon1")).Visible = false;
        return form;
    }

    // The program's start: the form's Load, through Show, and the events that follow.
    static FrmPrincipal Iniciar()
    {
        FrmPrincipal form = Novo();
        form.Show();
        Application.DoEvents();
        return form;
    }

    static string Arquivo(string caminho, params string[] linhas)
    {
        File.WriteAllLines(Pasta + caminho, linhas);
        return Pasta + caminho;
    }

    // One pass of the timer; gives the history list.
    static string Verificar()
    {
        using (FrmPrincipal form = Novo())
        {
            // Calls the timer handler directly; the assert then checks that every job left
            // ConexaoSql.SetarConexao on "1", as UteisLocalDB.Executar does in its finally block.
            form.verificaArquivos();
            Assert.AreEqual("1", ConexaoSql.SetarConexao);
            return string.Join("\n", form.ListCarga.Items.Cast<object>());
        }
    }

    [Test]
    public void InicioLeConfiguracoesEmpresaEVaiParaABandeja()
    {
        Sql("servidor", "INSERT INTO CONFIG VALUES (1, 'scantech_login', 'loja')");
        File.WriteAllText(Log, "antigo");
        Directory.Delete(Pasta + "carga_produto");
        Directory.Delete(Pasta + "venda_temp");
        using (FrmPrincipal form = Iniciar())
        {
            Assert.IsTrue(Directory.Exists(Pasta + "carga_produto") && Directory.Exists(Pasta + "venda_temp"));
            Assert.IsFalse(File.Exists(Log));
            Assert.AreEqual("loja", POJOS.ConfiguracaoSistema.scantech_login);
            Assert.AreEqual("", POJOS.ConfiguracaoSistema.scantech_senha);
            Assert.IsFalse(form.Visible);
            Timer timer = (Timer)Campo(form, "timeNFCe");
            Assert.IsTrue(timer.Enabled);
            Assert.AreEqual(5000, timer.Interval);
            Assert.AreEqual("", Sql("local", "SELECT * FROM PROMOCAO_SCANTECH")); // tipo 1: sem promocoes
        }
    }

    [Test]
    public void EmpresaAusenteFicaNoLog()
    {
        // Company 2 has CONFIG rows but no EMPRESA row; the expected log text is the exception
        // UteisEmpresa.LocalizarDados throws for a missing company, while the timer must still
        // start.
        Config("1", "2");
        using (FrmPrincipal form = Iniciar())
            Assert.IsTrue(((Timer)Campo(form, "timeNFCe")).Enabled);
        StringAssert.Contains("Empresa 2", File.ReadAllText(Log));
    }

    [Test]
    public void SemTempoDeCargaFicaNoLogETermina()
    {
        Sql("servidor", "DELETE FROM CONFIG");
        using (FrmPrincipal form = Novo())
        {
            typeof(FrmPrincipal).GetMethod("FrmPrincipal_Load", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
            Assert.IsFalse(((Timer)Campo(form, "timeNFCe")).Enabled);
        }
        StringAssert.Contains("Interval", File.ReadAllText(Log));
    }

    [Test]
    public void SemConfigXmlAvisaETermina()
    {
        File.Delete(Pasta + "config.xml");
        string aviso = null;
        // Every 200 ms this closes each open form other than FrmPrincipal, here the message box
        // raised during Load, keeping its text from the private field msgbox_text.
        Timer fechar = new Timer { Interval = 200 };
        fechar.Tick += delegate
        {
            foreach (Form caixa in Application.OpenForms.Cast<Form>().Where(f => !(f is FrmPrincipal)).ToList())
            {
                aviso = caixa.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caixa) + "";
                caixa.Close();
            }
        };
        fechar.Start();
        FrmPrincipal form = Iniciar();
        fechar.Stop();
        StringAssert.EndsWith("Arquivo config.xml não foi encontrado.", aviso);
        Assert.IsTrue(form.IsDisposed);
    }

    [Test]
    public void BandejaRestauraEscEscondeFecharTermina()
    {
        using (FrmPrincipal form = Iniciar())
        {
            ((ToolStripMenuItem)Campo(form, "restaurarToolStripMenuItem")).PerformClick();
            Application.DoEvents();
            Assert.IsTrue(form.Visible);
            Assert.AreEqual(FormWindowState.Normal, form.WindowState);
            typeof(FrmPrincipal).GetMethod("FrmPrincipal_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, new KeyEventArgs(Keys.Escape) });
            Assert.IsFalse(form.Visible);
            ((ToolStripMenuItem)Campo(form, "fecharAplicaçãoToolStripMenuItem")).PerformClick();
            Assert.IsTrue(form.IsDisposed);
        }
    }

    [Test]
    public void CargaProdSubstituiTabelaLocalPelaDoServidor()
    {
        // Local holds an outdated code 1 and a code 7 that the server lacks; after the .PROD job
        // local must equal the server row for row, so code 7 has to be deleted, not left beside
        // the copies.
        Sql("servidor", "INSERT INTO PRODUTOS VALUES ('1', 'ARROZ', 21.9), ('2', 'FEIJAO', 8.5), ('3', 'CAFE', 15)");
        Sql("local", "INSERT INTO PRODUTOS VALUES ('1', 'ARROZ', 20), ('7', 'VELHO', 1)");
        string arquivo = Arquivo("carga_produto/x.PROD");
        Assert.AreEqual("Ultima Carga: ", Verificar().Substring(0, 14));
        Assert.AreEqual(Sql("servidor", "SELECT * FROM PRODUTOS ORDER BY CODIGO"), Sql("local", "SELECT * FROM PRODUTOS ORDER BY CODIGO"));
        Assert.IsFalse(File.Exists(arquivo));
    }

    [Test]
    public void CargaTxtAtualizaPrecosEComLinhaRuimNaoMudaNada()
    {
        // The server's PRODUTOS_AUX row must appear locally after the price file, so that job also
        // refreshes PRODUTOS_AUX from the server.
        Sql("servidor", "INSERT INTO PRODUTOS_AUX VALUES ('9', 'AUX', 1.5)");
        Sql("local", "INSERT INTO PRODUTOS VALUES ('1', 'ARROZ', 20), ('2', 'FEIJAO', 8.5)");
        // Code 1 becomes 21.90 (pt-BR comma); 789100 matches no row, so its UPDATE affects 0 rows
        // and CargaTXT_Produto inserts it; code 2 keeps 8.50.
        string precos = Arquivo("carga_produto/precos.TXT", "1;ARROZ 5KG;21,90", "789100;NOVO;3,99");
        Verificar();
        string produtos = "1|ARROZ 5KG|21.90;2|FEIJAO|8.50;789100|NOVO|3.99;";
        Assert.AreEqual(produtos, Sql("local", "SELECT * FROM PRODUTOS ORDER BY CODIGO"));
        Assert.AreEqual("9|AUX|1.50;", Sql("local", "SELECT * FROM PRODUTOS_AUX"));
        Assert.IsFalse(File.Exists(precos));

        // The second line has no price, so campos[2] throws before Commit; the transaction is
        // disposed uncommitted, undoing the earlier 9,00 update of code 2, and the file is kept.
        string ruim = Arquivo("carga_produto/ruim.TXT", "2;FEIJAO;9,00", "3;SEM PRECO");
        StringAssert.Contains("ERRO na Carga", Verificar());
        Assert.AreEqual(produtos, Sql("local", "SELECT * FROM PRODUTOS ORDER BY CODIGO"));
        StringAssert.Contains("ruim.TXT", File.ReadAllText(Log));
        Assert.IsTrue(File.Exists(ruim));
    }

    [Test]
    public void EnvioCopiaSoVendasPendentesComItens()
    {
        // Sales 1 and 2 are pending and 3 is already sent (last column ENVIADA); only 1 and 2,
        // with their three items, may reach the server, and all three end marked 1 locally.
        Sql("local", "INSERT INTO VENDAS VALUES (1, '2026-12-13 10:00:00', 30, 0), (2, '2026-12-13 11:00:00', 8.5, 0), (3, '2026-12-12 09:00:00', 5, 1)");
        Sql("local", "INSERT INTO VENDAS_ITENS VALUES (1, '1', 1, 21.9), (1, '2', 1, 8.1), (2, '2', 1, 8.5), (3, '3', 1, 5)");
        string venda = Arquivo("venda_temp/v1");
        Assert.AreEqual("Envio Venda Servidor : ", Verificar().Substring(0, 23));
        Assert.AreEqual("1|12/13/2026 10:00:00|30.00|1;2|12/13/2026 11:00:00|8.50|1;", Sql("servidor", "SELECT * FROM VENDAS ORDER BY ID_VENDA"));
        Assert.AreEqual("1|1|1.000|21.90;1|2|1.000|8.10;2|2|1.000|8.50;", Sql("servidor", "SELECT * FROM VENDAS_ITENS ORDER BY ID_VENDA, CODIGO"));
        Assert.AreEqual("1;1;1;", Sql("local", "SELECT ENVIADA FROM VENDAS"));
        Assert.IsFalse(File.Exists(venda));

        venda = Arquivo("venda_temp/v2");
        Verificar();
        Assert.AreEqual("1;2;", Sql("servidor", "SELECT ID_VENDA FROM VENDAS"));
        Assert.IsFalse(File.Exists(venda));
    }

    [Test]
    public void ServidorParadoMantemArquivoEVendasAteVoltar()
    {
        Sql("local", "INSERT INTO EMPRESA VALUES (1, 'ANTIGA', '')");
        Sql("local", "INSERT INTO VENDAS VALUES (1, '2026-12-13 10:00:00', 30, 0)");
        string carga = Arquivo("carga_produto/x.EMP");
        string venda = Arquivo("venda_temp/v1");
        // With the server down both jobs fail: the local EMPRESA row and the unsent sale stay as
        // they were, the log gains exactly two lines in ArquivoLog's "time - message" form, and
        // both trigger files remain.
        servidor.Kill();
        servidor.WaitForExit();
        string lista = Verificar();
        StringAssert.Contains("ERRO na Carga", lista);
        StringAssert.Contains("ERRO NO ENVIO", lista);
        Assert.AreEqual("1|ANTIGA|;", Sql("local", "SELECT * FROM EMPRESA"));
        Assert.AreEqual("0;", Sql("local", "SELECT ENVIADA FROM VENDAS"));
        Assert.AreEqual(2, Regex.Matches(File.ReadAllText(Log), @"^\d\S* \d\S* - ", RegexOptions.Multiline).Count);
        Assert.IsTrue(File.Exists(carga) && File.Exists(venda));

        // Started without the schema argument, so servidor.db keeps its rows; the next pass must
        // copy company 1 to local, send the sale and delete both files.
        servidor = Stub("TdsSqlite.exe 14341 servidor.db", 14341);
        Verificar();
        Assert.AreEqual("1|LOJA|;", Sql("local", "SELECT * FROM EMPRESA"));
        Assert.AreEqual("1;", Sql("servidor", "SELECT ID_VENDA FROM VENDAS"));
        Assert.IsFalse(File.Exists(carga) || File.Exists(venda));
    }

    static void ScanTech(string senha)
    {
        Config("2", "1");
        Sql("servidor", "INSERT INTO CONFIG VALUES (1, 'scantech_login', 'loja'), (1, 'scantech_senha', '" + senha + "'), (1, 'scantech_codigo_empresa', '10'), (1, 'scantech_codigo_local', '1')");
        using (FrmPrincipal form = Iniciar())
            Assert.IsTrue(((Timer)Campo(form, "timeNFCe")).Enabled);
        // The promotions are expected in the local database, so the download ran on connection
        // "2"; this checks the selector is back on "1" afterwards.
        Assert.AreEqual("1", ConexaoSql.SetarConexao);
    }

    [Test]
    public void PromocoesBaixadasSemAsRejeitadas()
    {
        ScanTech("segredo");
        // 103 arrives with the others and is then deleted as rejected; 104 belongs to store 2 and
        // never arrives.
        Assert.AreEqual("101|ARROZ PROMO|1|19.90;102|FEIJAO PROMO|2|7.50;", Sql("local", "SELECT * FROM PROMOCAO_SCANTECH ORDER BY ID_PROMOCAO"));
        Assert.AreEqual("", Sql("servidor", "SELECT * FROM PROMOCAO_SCANTECH"));
    }

    [Test]
    public void PromocoesComSenhaErradaFicamNoLog()
    {
        // A wrong password gets 401 from the service, and the test expects it in the log;
        // Consultar throws before any database work, so the old row survives.
        Sql("local", "INSERT INTO PROMOCAO_SCANTECH VALUES (5, 'ANTIGA', '5', 1)");
        ScanTech("errada");
        StringAssert.Contains("401", File.ReadAllText(Log));
        Assert.AreEqual("5|ANTIGA|5|1.00;", Sql("local", "SELECT * FROM PROMOCAO_SCANTECH"));
    }
}
