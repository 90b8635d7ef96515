// Stand-in for SQL Server (which can't be had here): a small TDS 7.4 server for Mono's own
// System.Data.SqlClient that runs each statement on a SQLite file through Mono.Data.Sqlite.
// It answers only what this project's calls use: login, batches, sp_executesql with parameters
// and transactions. Usage: mono TdsSqlite.exe PORT FILE.db [SCHEMA.sql]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

class TdsSqlite
{
    static string arquivo;

    static void Main(string[] args)
    {
        arquivo = args[1];
        bool novo = !File.Exists(arquivo);
        using (SqliteConnection db = Abrir())
            if (novo && args.Length > 2)
                Sqlite(db, File.ReadAllText(args[2]));
        TcpListener escuta = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        escuta.Start();
        Console.WriteLine("TdsSqlite em 127.0.0.1," + args[0] + ": " + arquivo);
        while (true)
        {
            TcpClient cliente = escuta.AcceptTcpClient();
            new Thread(() => Atender(cliente)).Start();
        }
    }

    static SqliteConnection Abrir()
    {
        SqliteConnection db = new SqliteConnection("Data Source=" + arquivo);
        db.Open();
        Sqlite(db, "PRAGMA busy_timeout = 5000");
        return db;
    }

    static void Sqlite(SqliteConnection db, string sql)
    {
        using (SqliteCommand cmd = db.CreateCommand())
        {
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    static void Atender(TcpClient cliente)
    {
        long transacao = 0;
        using (cliente)
        using (SqliteConnection db = Abrir())
        {
            NetworkStream rede = cliente.GetStream();
            try
            {
                while (true)
                {
                    byte tipo;
                    BinaryReader r = new BinaryReader(new MemoryStream(Ler(rede, out tipo)));
                    MemoryStream saida = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(saida);
                    if (tipo == 0x12) // PRELOGIN: versao 11.0, sem criptografia
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                    else if (tipo == 0x10) // LOGIN7: LOGINACK TDS 7.4
                    {
                        // Any LOGIN7 is acknowledged: user name and password are never read,
                        // unlike SQL Server, which rejects unknown credentials.
                        w.Write((byte)0xAD);
                        w.Write((short)28);
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4, 9 });
                        w.Write(Encoding.Unicode.GetBytes("TdsSqlite"));
                        w.Write(new byte[] { 11, 0, 0, 0 });
                        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 }); // ENVCHANGE colacao
                        Done(w, 0xFD, 0, 0, 0);
                    }
                    else
                    {
                        r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
                        if (tipo == 0x01)
                            Executar(db, Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))), null, w, false);
                        else if (tipo == 0x03)
                            Rpc(db, r, w);
                        else // 0x0E: pedido do gerenciador de transacoes
                        {
                            short pedido = r.ReadInt16();
                            if (pedido == 5)
                                transacao++;
                            // A failed BEGIN, COMMIT or ROLLBACK is dropped and the client still
                            // gets a success reply, whereas SQL Server returns the error, for
                            // example on a commit with no open transaction.
                            try { Sqlite(db, pedido == 5 ? "BEGIN" : pedido == 7 ? "COMMIT" : "ROLLBACK"); }
                            catch (SqliteException) { }
                            w.Write(new byte[] { 0xE3, 11, 0, (byte)(pedido == 5 ? 8 : pedido == 7 ? 9 : 10) });
                            if (pedido != 5)
                                w.Write((byte)0);
                            w.Write((byte)8);
                            w.Write(transacao);
                            if (pedido == 5)
                                w.Write((byte)0);
                            Done(w, 0xFD, 0, 0, 0);
                        }
                    }
                    Enviar(rede, saida.ToArray());
                }
            }
            catch (Exception) { } // conexao fechada ou pedido que este stand-in nao entende
        }
    }

    static byte[] Ler(Stream rede, out byte tipo)
    {
        MemoryStream msg = new MemoryStream();
        byte[] cabecalho;
        do
        {
            cabecalho = LerBytes(rede, 8);
            byte[] corpo = LerBytes(rede, (cabecalho[2] << 8 | cabecalho[3]) - 8);
            msg.Write(corpo, 0, corpo.Length);
        } while ((cabecalho[1] & 1) == 0);
        tipo = cabecalho[0];
        return msg.ToArray();
    }

    static byte[] LerBytes(Stream rede, int n)
    {
        byte[] b = new byte[n];
        for (int i = 0; i < n; )
        {
            int k = rede.Read(b, i, n - i);
            if (k <= 0)
                throw new IOException("conexao fechada");
            i += k;
        }
        return b;
    }

    static void Enviar(Stream rede, byte[] dados)
    {
        int pos = 0;
        byte pacote = 1;
        do
        {
            int n = Math.Min(4088, dados.Length - pos);
            rede.Write(new byte[] { 4, (byte)(pos + n == dados.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, pacote++, 0 }, 0, 8);
            rede.Write(dados, pos, n);
            pos += n;
        } while (pos < dados.Length);
    }

    static void Done(BinaryWriter w, int token, int status, int comando, long linhas)
    {
        w.Write((byte)token);
        w.Write((short)status);
        w.Write((short)comando);
        w.Write(linhas);
    }

    // sp_executesql: o primeiro parametro e o SQL, o segundo a declaracao, os demais os valores.
    static void Rpc(SqliteConnection db, BinaryReader r, BinaryWriter w)
    {
        short nomeProc = r.ReadInt16();
        // The procedure name or id is skipped unread, so every RPC runs as sp_executesql, unlike
        // SQL Server, which runs the procedure named.
        r.ReadBytes(nomeProc == -1 ? 4 : nomeProc * 2 + 2);
        string sql = null;
        List<SqliteParameter> parametros = new List<SqliteParameter>();
        for (int k = 0; r.BaseStream.Position < r.BaseStream.Length; k++)
        {
            string nome = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            object valor = Valor(r);
            if (k == 0)
                sql = (string)valor;
            else if (k > 1)
                parametros.Add(new SqliteParameter(nome, valor));
        }
        Executar(db, sql, parametros, w, true);
    }

    static object Valor(BinaryReader r)
    {
        byte tipo = r.ReadByte();
        if (tipo == 0xE7) // NVARCHAR
        {
            r.ReadBytes(7);
            int n = r.ReadUInt16();
            return n == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
        }
        r.ReadByte();
        byte escala = 0;
        if (tipo == 0x6A || tipo == 0x6C)
            escala = r.ReadBytes(2)[1];
        byte[] b = r.ReadBytes(r.ReadByte());
        if (b.Length == 0)
            return DBNull.Value;
        if (tipo == 0x26) // INTN
            return b.Length == 8 ? BitConverter.ToInt64(b, 0) : (object)BitConverter.ToInt32(b, 0);
        if (tipo == 0x6F) // DATETIMN
            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
        byte[] m = new byte[16]; // DECIMALN / NUMERICN: sinal e magnitude
        Array.Copy(b, 1, m, 0, b.Length - 1);
        return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, escala);
    }

    static void Executar(SqliteConnection db, string sql, List<SqliteParameter> parametros, BinaryWriter w, bool rpc)
    {
        int status = 0x10, comando = 0;
        long linhas = 0;
        try
        {
            using (SqliteCommand cmd = db.CreateCommand())
            {
                cmd.CommandText = sql;
                if (parametros != null)
                    cmd.Parameters.AddRange(parametros.ToArray());
                using (SqliteDataReader rd = cmd.ExecuteReader())
                {
                    linhas = rd.RecordsAffected;
                    if (rd.FieldCount > 0)
                    {
                        comando = 0xC1;
                        linhas = Resultado(rd, w);
                    }
                }
            }
        }
        catch (SqliteException e)
        {
            string msg = e.Message.Replace("\r\n", " ");
            w.Write((byte)0xAA);
            w.Write((short)(14 + msg.Length * 2));
            // Every SQLite failure is reported with the one fixed error number 50000, unlike SQL
            // Server, whose error number depends on the error.
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((short)msg.Length);
            w.Write(Encoding.Unicode.GetBytes(msg));
            w.Write(new byte[6]);
            status = 2;
        }
        Done(w, rpc ? 0xFF : 0xFD, status | (rpc ? 1 : 0), comando, linhas);
        if (rpc)
            Done(w, 0xFE, 0, 0, 0);
    }

    // COLMETADATA tipado pelo tipo declarado de cada coluna, depois uma ROW por linha.
    static long Resultado(SqliteDataReader rd, BinaryWriter w)
    {
        int n = rd.FieldCount;
        char[] tipos = new char[n];
        byte[] escalas = new byte[n];
        w.Write((byte)0x81);
        w.Write((short)n);
        for (int i = 0; i < n; i++)
        {
            string declarado = (rd.GetDataTypeName(i) ?? "").ToUpper();
            if (declarado == "" && rd.GetFieldType(i) == typeof(long))
                declarado = "BIGINT";
            tipos[i] = declarado.Contains("BIGINT") ? 'L' : declarado.Contains("INT") ? 'I' : declarado.Contains("DEC") || declarado.Contains("NUM") ? 'D'
                : declarado.Contains("DATE") ? 'T' : 'S';
            int virgula = declarado.IndexOf(',');
            escalas[i] = (byte)(virgula > 0 ? int.Parse(declarado.Substring(virgula + 1).TrimEnd(')', ' ')) : 0);
            w.Write(0);
            w.Write((short)1); // anulavel
            switch (tipos[i])
            {
                case 'L': w.Write(new byte[] { 0x26, 8 }); break;
                case 'I': w.Write(new byte[] { 0x26, 4 }); break;
                case 'D': w.Write(new byte[] { 0x6A, 9, 18, escalas[i] }); break;
                case 'T': w.Write(new byte[] { 0x6F, 8 }); break;
                default: w.Write(new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 }); break;
            }
            string nome = rd.GetName(i);
            w.Write((byte)nome.Length);
            w.Write(Encoding.Unicode.GetBytes(nome));
        }
        long linhas = 0;
        for (; rd.Read(); linhas++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = rd.GetValue(i);
                if (v is DBNull)
                {
                    w.Write(tipos[i] == 'S' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                    continue;
                }
                switch (tipos[i])
                {
                    case 'L': w.Write((byte)8); w.Write(Convert.ToInt64(v)); break;
                    case 'I': w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
                    case 'D':
                        decimal d = Math.Round(Convert.ToDecimal(v), escalas[i]);
                        w.Write((byte)9);
                        w.Write((byte)(d < 0 ? 0 : 1));
                        w.Write((long)(Math.Abs(d) * (decimal)Math.Pow(10, escalas[i])));
                        break;
                    case 'T':
                        DateTime t = Convert.ToDateTime(v);
                        w.Write((byte)8);
                        w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    default:
                        byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v));
                        w.Write((short)s.Length);
                        w.Write(s);
                        break;
                }
            }
        }
        return linhas;
    }
}
