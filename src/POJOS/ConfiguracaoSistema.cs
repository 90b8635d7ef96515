namespace POJOS
{
    /// <summary>
    /// Parametro da configuracao do sistema (tabela CONFIG) e as configuracoes
    /// carregadas por UteisForms.ConfiguracoesSistema
    /// </summary>
    public class ConfiguracaoSistema
    {
        public string Parametro { get; set; }
        public string ValorParametro { get; set; }

        public static string scantech_login = "";
        public static string scantech_senha = "";
        public static string scantech_codigo_empresa = "";
        public static string scantech_codigo_local = "";
    }
}
