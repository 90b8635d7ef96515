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

// Each job through the program's own classes, against the stand-ins in stubs/ (started here on
// fresh SQLite files) and a display (DISPLAY). Application.StartupPath is the runner's folder.
[TestFixture]
public class Testes
{
    static readonly string Pasta = Application.StartupPath + "/";
    static readonly string Raiz = AppDomain.CurrentDomain.BaseDirectory + "../../";
    static readonly string Log = Pasta + "LogCargaRapidaErros.txt";
    Process servidor, local, scantech;

    [TestFixtureSetUp]
    public void IniciarStubs()
    {
        File.Delete(Pasta + "servidor.db");
        File.Delete(Pasta + "local.db");
        File.WriteAllLines(Pasta + "promocoes.txt", new[] { "10;1;0;101;ARROZ PROMO;1;19.90", "10;1;0;102;FEIJAO PROMO;2;7.50", "10;1;1;103;CAFE PROMO;3;12.00", "10;2;0;104;OUTRA LOJA;4;1.00" });
        servidor = Stub("TdsSqlite.exe 14341 " + Pasta + "servidor.db " + Raiz + "src/schema.sql", 14341);
        local = Stub("TdsSqlite.exe 14342 " + Pasta + "local.db " + Raiz + "src/schema.sql", 14342);
        scantech = Stub("ScanTechStub.exe 18081 " + Pasta + "promocoes.txt loja segredo", 18081);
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
        foreach (string banco in new[] { "servidor", "local" })
            foreach (string tabela in new[] { "EMPRESA", "CONFIG", "PRODUTOS", "PRODUTOS_AUX", "CLIENTES", "PROMOCAO_SCANTECH", "VENDAS", "VENDAS_ITENS" })
                Sql(banco, "DELETE FROM " + tabela);
        File.Delete(Log);
        foreach (string pasta in new[] { "carga_produto", "venda_temp" })
        {
            if (Directory.Exists(Pasta + pasta))
                Directory.Delete(Pasta + pasta, true);
            Directory.CreateDirectory(Pasta + pasta);
        }
        Config("1", "1");
        ConexaoSql.SetarConexao = "1";
    }

    static Process Stub(string argumentos, int porta)
    {
        Process p = Process.Start(new ProcessStartInfo("mono", Raiz + "stubs/bin/" + argumentos) { UseShellExecute = false });
        for (int i = 0; i < 100; i++)
            try { new TcpClient("127.0.0.1", porta).Close(); break; }
            catch (SocketException) { System.Threading.Thread.Sleep(100); }
        return p;
    }

    static void Sql(string banco, string sql)
    {
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[banco].ConnectionString))
        {
            conn.Open();
            new SqlCommand(sql, conn).ExecuteNonQuery();
        }
    }

    static string Linhas(string banco, string sql)
    {
        string linhas = "";
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[banco].ConnectionString))
        {
            conn.Open();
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

    static T Campo<T>(FrmPrincipal form, string nome)
    {
        return (T)typeof(FrmPrincipal).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    // The program's start: the form's Load (through Show), then its pending events.
    static FrmPrincipal Iniciar()
    {
        FrmPrincipal form = new FrmPrincipal();
        form.Show();
        Application.DoEvents();
        return form;
    }

    static string Arquivo(string pasta, string nome, params string[] linhas)
    {
        File.WriteAllLines(Pasta + pasta + "/" + nome, linhas);
        return Pasta + pasta + "/" + nome;
    }

    static string Lista(FrmPrincipal form)
    {
        return string.Join("\n", new System.Collections.Generic.List<object>(form.ListCarga.Items.Cast<object>()).ConvertAll(Convert.ToString));
    }

    void EmpresaPadrao(string empresa)
    {
        Sql("servidor", "INSERT INTO EMPRESA VALUES (" + empresa + ", 'LOJA', '')");
        Sql("servidor", "INSERT INTO CONFIG VALUES (" + empresa + ", 'tempo_carga_produtos', '5000')");
    }

    [Test]
    public void InicioLeConfiguracoesEmpresaEVaiParaABandeja()
    {
        EmpresaPadrao("1");
        Sql("servidor", "INSERT INTO CONFIG VALUES (1, 'scantech_login', 'loja')");
        File.WriteAllText(Log, "antigo");
        Directory.Delete(Pasta + "carga_produto");
        Directory.Delete(Pasta + "venda_temp");
        using (FrmPrincipal form = Iniciar())
        {
            Assert.IsTrue(Directory.Exists(Pasta + "carga_produto") && Directory.Exists(Pasta + "venda_temp"));
            Assert.IsFalse(File.Exists(Log));
            Assert.AreEqual(1, UTEIS.UteisEmpresa.IdEmpresa);
            Assert.AreEqual("loja", POJOS.ConfiguracaoSistema.scantech_login);
            Assert.AreEqual("", POJOS.ConfiguracaoSistema.scantech_senha);
            Assert.IsFalse(form.Visible);
            Timer timer = Campo<Timer>(form, "timeNFCe");
            Assert.IsTrue(timer.Enabled);
            Assert.AreEqual(5000, timer.Interval);
            // tipo 1: o servico de promocoes nao e consultado
            Assert.AreEqual("", Linhas("local", "SELECT * FROM PROMOCAO_SCANTECH"));
        }
    }

    [Test]
    public void EmpresaAusenteFicaNoLog()
    {
        EmpresaPadrao("1");
        Sql("servidor", "INSERT INTO CONFIG VALUES (2, 'tempo_carga_produtos', '5000')");
        Config("1", "2");
        using (FrmPrincipal form = Iniciar())
            Assert.IsTrue(Campo<Timer>(form, "timeNFCe").Enabled);
        StringAssert.Contains("Empresa 2", File.ReadAllText(Log));
    }

    [Test]
    public void BandejaRestauraEscEscondeFecharTermina()
    {
        EmpresaPadrao("1");
        using (FrmPrincipal form = Iniciar())
        {
            Campo<ToolStripMenuItem>(form, "restaurarToolStripMenuItem").PerformClick();
            Application.DoEvents();
            Assert.IsTrue(form.Visible);
            Assert.AreEqual(FormWindowState.Normal, form.WindowState);
            typeof(FrmPrincipal).GetMethod("FrmPrincipal_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, new KeyEventArgs(Keys.Escape) });
            Assert.IsFalse(form.Visible, "Esc");
            Campo<ToolStripMenuItem>(form, "fecharAplicaçãoToolStripMenuItem").PerformClick();
            Assert.IsTrue(form.IsDisposed);
        }
    }

    [Test]
    public void SemConfigXmlAvisaETermina()
    {
        File.Delete(Pasta + "config.xml");
        string aviso = null; // texto da caixa de mensagem do Mono
        Timer fechar = new Timer { Interval = 200 };
        fechar.Tick += delegate
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (!(f is FrmPrincipal))
                {
                    aviso = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f) + "";
                    f.Close();
                }
        };
        fechar.Start();
        FrmPrincipal form = Iniciar();
        fechar.Stop();
        StringAssert.EndsWith("Arquivo config.xml não foi encontrado.", aviso);
        Assert.IsTrue(form.IsDisposed);
    }

    [Test]
    public void CargaProdSubstituiTabelaLocalPelaDoServidor()
    {
        Sql("servidor", "INSERT INTO PRODUTOS VALUES ('1', 'ARROZ', 21.9), ('2', 'FEIJAO', 8.5), ('3', 'CAFE', 15)");
        Sql("local", "INSERT INTO PRODUTOS VALUES ('1', 'ARROZ', 20), ('7', 'VELHO', 1)");
        string arquivo = Arquivo("carga_produto", "x.PROD");
        using (FrmPrincipal form = new FrmPrincipal())
        {
            form.verificaArquivos();
            StringAssert.StartsWith("Ultima Carga: ", Lista(form));
            StringAssert.DoesNotContain("ERRO", Lista(form));
        }
        Assert.AreEqual(Linhas("servidor", "SELECT * FROM PRODUTOS ORDER BY CODIGO"), Linhas("local", "SELECT * FROM PRODUTOS ORDER BY CODIGO"));
        Assert.IsFalse(File.Exists(arquivo));
        Assert.AreEqual("1", ConexaoSql.SetarConexao);
    }

    [Test]
    public void CargaTxtAtualizaPrecosEComLinhaRuimNaoMudaNada()
    {
        Sql("servidor", "INSERT INTO PRODUTOS_AUX VALUES ('9', 'AUX', 1.5)");
        Sql("local", "INSERT INTO PRODUTOS VALUES ('1', 'ARROZ', 20), ('2', 'FEIJAO', 8.5)");
        string precos = Arquivo("carga_produto", "precos.TXT", "1;ARROZ 5KG;21,90", "789100;NOVO;3,99");
        using (FrmPrincipal form = new FrmPrincipal())
            form.verificaArquivos();
        Assert.AreEqual("1|ARROZ 5KG|21.90;2|FEIJAO|8.50;789100|NOVO|3.99;", Linhas("local", "SELECT * FROM PRODUTOS ORDER BY CODIGO"));
        Assert.AreEqual("9|AUX|1.50;", Linhas("local", "SELECT * FROM PRODUTOS_AUX"));
        Assert.IsFalse(File.Exists(precos));

        string ruim = Arquivo("carga_produto", "ruim.TXT", "2;FEIJAO;9,00", "3;SEM PRECO");
        using (FrmPrincipal form = new FrmPrincipal())
        {
            form.verificaArquivos();
            StringAssert.Contains("ERRO na Carga", Lista(form));
        }
        Assert.AreEqual("1|ARROZ 5KG|21.90;2|FEIJAO|8.50;789100|NOVO|3.99;", Linhas("local", "SELECT * FROM PRODUTOS ORDER BY CODIGO"));
        StringAssert.Contains("ruim.TXT", File.ReadAllText(Log));
        Assert.IsTrue(File.Exists(ruim));
    }

    [Test]
    public void ServidorParadoMantemArquivoEVendasAteVoltar()
    {
        Sql("servidor", "INSERT INTO EMPRESA VALUES (1, 'LOJA NOVA', '')");
        Sql("local", "INSERT INTO EMPRESA VALUES (1, 'LOJA', '')");
        Sql("local", "INSERT INTO VENDAS VALUES (1, '2026-12-13 10:00:00', 30, 0)");
        string carga = Arquivo("carga_produto", "x.EMP");
        string venda = Arquivo("venda_temp", "v1");
        servidor.Kill();
        servidor.WaitForExit();
        using (FrmPrincipal form = new FrmPrincipal())
        {
            form.verificaArquivos();
            StringAssert.Contains("ERRO na Carga", Lista(form));
            StringAssert.Contains("ERRO NO ENVIO", Lista(form));
        }
        Assert.AreEqual("1|LOJA|;", Linhas("local", "SELECT * FROM EMPRESA"));
        Assert.AreEqual("0;", Linhas("local", "SELECT ENVIADA FROM VENDAS"));
        Assert.AreEqual(2, Regex.Matches(File.ReadAllText(Log), @"^\d\S* \d\S* - ", RegexOptions.Multiline).Count);
        Assert.IsTrue(File.Exists(carga) && File.Exists(venda));
        Assert.AreEqual("1", ConexaoSql.SetarConexao);

        servidor = Stub("TdsSqlite.exe 14341 " + Pasta + "servidor.db", 14341);
        using (FrmPrincipal form = new FrmPrincipal())
            form.verificaArquivos();
        Assert.AreEqual("1|LOJA NOVA|;", Linhas("local", "SELECT * FROM EMPRESA"));
        Assert.AreEqual("1;", Linhas("servidor", "SELECT ID_VENDA FROM VENDAS"));
        Assert.IsFalse(File.Exists(carga) || File.Exists(venda));
    }

    [Test]
    public void EnvioCopiaSoVendasPendentesComItens()
    {
        Sql("local", "INSERT INTO VENDAS VALUES (1, '2026-12-13 10:00:00', 30, 0), (2, '2026-12-13 11:00:00', 8.5, 0), (3, '2026-12-12 09:00:00', 5, 1)");
        Sql("local", "INSERT INTO VENDAS_ITENS VALUES (1, '1', 1, 21.9), (1, '2', 1, 8.1), (2, '2', 1, 8.5), (3, '3', 1, 5)");
        string venda = Arquivo("venda_temp", "v1");
        using (FrmPrincipal form = new FrmPrincipal())
        {
            form.verificaArquivos();
            StringAssert.StartsWith("Envio Venda Servidor", Lista(form));
            StringAssert.DoesNotContain("ERRO", Lista(form));
        }
        Assert.AreEqual("1|12/13/2026 10:00:00|30.00|1;2|12/13/2026 11:00:00|8.50|1;", Linhas("servidor", "SELECT * FROM VENDAS ORDER BY ID_VENDA"));
        Assert.AreEqual("1|1|1.000|21.90;1|2|1.000|8.10;2|2|1.000|8.50;", Linhas("servidor", "SELECT * FROM VENDAS_ITENS ORDER BY ID_VENDA, CODIGO"));
        Assert.AreEqual("1;1;1;", Linhas("local", "SELECT ENVIADA FROM VENDAS"));
        Assert.IsFalse(File.Exists(venda));

        venda = Arquivo("venda_temp", "v2");
        using (FrmPrincipal form = new FrmPrincipal())
            form.verificaArquivos();
        Assert.AreEqual("1;2;", Linhas("servidor", "SELECT ID_VENDA FROM VENDAS"));
        Assert.IsFalse(File.Exists(venda));
    }

    void ConfigScanTech(string senha)
    {
        EmpresaPadrao("1");
        Config("2", "1");
        Sql("servidor", "INSERT INTO CONFIG VALUES (1, 'scantech_login', 'loja'), (1, 'scantech_senha', '" + senha + "'), (1, 'scantech_codigo_empresa', '10'), (1, 'scantech_codigo_local', '1')");
    }

    [Test]
    public void PromocoesBaixadasSemAsRejeitadas()
    {
        ConfigScanTech("segredo");
        using (FrmPrincipal form = Iniciar())
            Assert.IsTrue(Campo<Timer>(form, "timeNFCe").Enabled);
        Assert.AreEqual("101|ARROZ PROMO|1|19.90;102|FEIJAO PROMO|2|7.50;", Linhas("local", "SELECT * FROM PROMOCAO_SCANTECH ORDER BY ID_PROMOCAO"));
        Assert.AreEqual("", Linhas("servidor", "SELECT * FROM PROMOCAO_SCANTECH"));
        Assert.AreEqual("1", ConexaoSql.SetarConexao);
    }

    [Test]
    public void PromocoesComSenhaErradaFicamNoLog()
    {
        ConfigScanTech("errada");
        Sql("local", "INSERT INTO PROMOCAO_SCANTECH VALUES (5, 'ANTIGA', '5', 1)");
        using (FrmPrincipal form = Iniciar())
            Assert.IsTrue(Campo<Timer>(form, "timeNFCe").Enabled);
        StringAssert.Contains("401", File.ReadAllText(Log));
        Assert.AreEqual("5|ANTIGA|5|1.00;", Linhas("local", "SELECT * FROM PROMOCAO_SCANTECH"));
    }
}
