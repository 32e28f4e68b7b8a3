// SqlServer stub: a stand-in for Microsoft SQL Server, which cannot be had on this machine.
// It is a small TDS (Tabular Data Stream, MS-TDS 7.2-7.4) server that accepts connections from
// System.Data.SqlClient (Mono's, used by the ASP.NET app), hands every statement to MariaDB through
// MySqlConnector (one MariaDB connection per TDS session) and answers in TDS.
// No encryption, no authentication (any user/password is accepted), no MARS, no cursors.
//
// SQL rewrites done (the only ones; everything else goes to MariaDB unchanged):
//   1. "EXEC name args" / "EXECUTE name args"                  ->  "CALL name(args)"
//   2. a batch that is a bare procedure call "[schema.]name args" whose first word is not a
//      SQL keyword (e.g. "dbo.LANDETIX_P_S_Games '5'")         ->  "CALL name(args)"
//   3. an RPC request naming a stored procedure (CommandType.StoredProcedure) with parameters
//      @a, @b, ...                                              ->  "CALL name(@a, @b, ...)"
//   (sp_executesql's statement text goes through rewrites 1 and 2 as well.)
//
// Configuration: listen port = first argument, else env TDS_PORT, else 1433 (address 127.0.0.1).
// MariaDB connection string = env MARIADB_CS, else the default below. TDS_TRACE=1 logs requests.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

namespace SqlServerStub
{
    static class Program
    {
        const string DefaultCs = "Server=127.0.0.1;Port=3306;User ID=casino;Password=casino;Database=dbo;AllowUserVariables=True;";
        public static string MariaCs;
        public static bool Trace;

        static void Main(string[] args)
        {
            string p = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("TDS_PORT");
            int port = string.IsNullOrEmpty(p) ? 1433 : int.Parse(p);
            var b = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("MARIADB_CS") ?? DefaultCs)
            {
                AllowUserVariables = true,     // T-SQL batches may use @vars that are not parameters
                ConvertZeroDateTime = true,    // 0000-00-00 -> DateTime.MinValue instead of an exception
                IgnoreCommandTransaction = true,
                DefaultCommandTimeout = 0,     // the client times out by itself (Attention)
            };
            MariaCs = b.ConnectionString;
            Trace = Environment.GetEnvironmentVariable("TDS_TRACE") == "1";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SqlServer stub (TDS -> MariaDB) listening on 127.0.0.1:{port}");
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                c.NoDelay = true;
                new Thread(() => new Session(c).Run()) { IsBackground = true }.Start();
            }
        }

        static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "REPLACE", "MERGE", "WITH", "SET", "CREATE", "ALTER", "DROP",
            "TRUNCATE", "RENAME", "CALL", "EXEC", "EXECUTE", "BEGIN", "START", "COMMIT", "ROLLBACK", "SAVEPOINT",
            "RELEASE", "SHOW", "DESCRIBE", "DESC", "EXPLAIN", "DECLARE", "IF", "WHILE", "RETURN", "PRINT", "USE",
            "GRANT", "REVOKE", "LOCK", "UNLOCK", "DO", "HANDLER", "LOAD", "PREPARE", "DEALLOCATE", "ANALYZE",
            "OPTIMIZE", "REPAIR", "CHECK", "FLUSH", "KILL", "VALUES", "TABLE", "XA", "RESET", "PURGE", "SIGNAL",
            "RESIGNAL", "GET", "HELP", "INSTALL", "UNINSTALL", "BINLOG", "CACHE", "CHANGE", "STOP", "SHUTDOWN",
            "OPEN", "CLOSE", "FETCH", "GOTO", "BREAK", "CONTINUE", "WAITFOR", "TRY", "CATCH", "THROW", "RAISERROR",
        };
        static readonly Regex ExecRx = new(@"^\s*EXEC(?:UTE)?\s+([\w$#.\[\]]+)(?:\s+(.*?))?[\s;]*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex BareRx = new(@"^\s*([A-Za-z_][\w$#]*(?:\.[A-Za-z_][\w$#]*)*)(?:\s+(.*?))?[\s;]*$",
            RegexOptions.Singleline);

        // Rewrites 1 and 2 (see the top of this file).
        public static string Rewrite(string sql)
        {
            Match m = ExecRx.Match(sql);
            if (!m.Success)
            {
                m = BareRx.Match(sql);
                if (!m.Success || Keywords.Contains(m.Groups[1].Value.Split('.')[0])) return sql;
            }
            return "CALL " + m.Groups[1].Value.Replace("[", "").Replace("]", "") + "(" + m.Groups[2].Value + ")";
        }
    }
}
