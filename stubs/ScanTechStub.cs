// Stand-in for the promotion service (an outside server that can't be had here): a small HTTP
// service on 127.0.0.1 that serves the promotions of a data file to UteisScanTech.
// Data file, one promotion a line: empresa;local;rejeitada(0/1);id;descricao;codigo;preco
// GET /promocoes?empresa=E&local=L  all promotions of that company and store
// GET /rejeitadas?empresa=E&local=L only the rejected ones
// Replies "id;descricao;codigo;preco" a line; Basic login other than the one given gets 401.
// Usage: mono ScanTechStub.exe PORT DATAFILE LOGIN PASSWORD
using System;
using System.IO;
using System.Net;
using System.Text;

class ScanTechStub
{
    static void Main(string[] args)
    {
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        http.AuthenticationSchemes = AuthenticationSchemes.Basic;
        http.Start();
        Console.WriteLine("ScanTechStub em 127.0.0.1:" + args[0]);
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            HttpListenerBasicIdentity usuario = (HttpListenerBasicIdentity)ctx.User.Identity;
            StringBuilder resposta = new StringBuilder();
            if (usuario.Name != args[2] || usuario.Password != args[3])
                ctx.Response.StatusCode = 401;
            else
                foreach (string linha in File.ReadAllLines(args[1]))
                {
                    string[] c = linha.Split(';');
                    if (c.Length == 7 && c[0] == ctx.Request.QueryString["empresa"] && c[1] == ctx.Request.QueryString["local"]
                        && (ctx.Request.Url.AbsolutePath == "/promocoes" || c[2] == "1"))
                        resposta.AppendLine(string.Join(";", c, 3, 4));
                }
            byte[] corpo = Encoding.UTF8.GetBytes(resposta.ToString());
            ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
            ctx.Response.Close();
        }
    }
}
