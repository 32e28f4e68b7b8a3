/*
 * Helpers that reach the running program, the gateway's control endpoint, the database and the
 * mail log directly. Api and Gateway post JSON and block on the result, so every helper is
 * synchronous and tests run step by step. Db opens a fresh connection per query and turns NULL
 * into null, which the numeric helpers then read as 0. Mails polls a log file for a message rather
 * than waiting on an event.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CasinoOL.Tests
{
    /// <summary>The started program, reached over HTTP.</summary>
    static class Api
    {
        /// <summary>
        /// Routes given to Post are relative to this base. The timeout bounds each call at 100
        /// seconds.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/api/LandeTix/"), Timeout = TimeSpan.FromSeconds(100) };

        public static HttpResponseMessage Send(string route, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // .Result blocks until the reply arrives, so a timeout or connection failure comes out
            // as an AggregateException.
            return Http.PostAsync(route, content).Result;
        }

        public static JToken Post(string route, object body)
        {
            HttpResponseMessage response = Send(route, body);
            string text = response.Content.ReadAsStringAsync().Result;
            // A non-success status throws with the route, status code and body, so a failing test
            // shows the server's reply.
            if (!response.IsSuccessStatusCode) throw new Exception($"{route}: {(int)response.StatusCode} {text}");
            // An empty body yields null, and Expect would then fail when it indexes the reply.
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        public static void Expect(int code, string desc, JToken reply)
        {
            // The response code must match exactly.
            Xunit.Assert.Equal(code, (int)reply["ResponseCode"]);
            // Only a prefix of ResponseDesc is checked, so "PAGO OK" passes for "PAGO OK,
            // Transacción Aprobada".
            Xunit.Assert.StartsWith(desc, (string)reply["ResponseDesc"]);
        }
    }

    /// <summary>The gateways stand-in (stubs/Gateways) and its control calls, which only tests make.</summary>
    static class Gateway
    {
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8082/") };

        public static JObject Control(string path, object body)
        {
            // Control paths sit under control/, as approve-next does.
            HttpResponseMessage response = Http.PostAsync("control/" + path,
                new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
            // A failing control call throws, so a test never goes on with the gateway unarmed.
            response.EnsureSuccessStatusCode();
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }
    }

    /// <summary>The MariaDB database behind the SQL Server stand-in, for rows no endpoint creates.</summary>
    static class Db
    {
        const string Cs = "Server=127.0.0.1;Port=3306;User ID=casino;Password=casino;Database=dbo;AllowUserVariables=True;";

        public static object Scalar(string sql, params (string Name, object Value)[] ps)
        {
            // Each call opens and disposes its own connection, so session values such as
            // LAST_INSERT_ID must be read in the same command text as the insert.
            using var cn = new MySqlConnection(Cs);
            cn.Open();
            using var cmd = new MySqlCommand(sql, cn);
            // Null values are bound as DBNull.
            foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            object result = cmd.ExecuteScalar();
            // SQL NULL comes back as null. Convert.ToInt64 and ToDecimal turn null into 0, so
            // Long, LastMvt, MvtStatus and Balance yield 0 when no row or value exists.
            return result == DBNull.Value ? null : result;
        }

        public static long Long(string sql, params (string, object)[] ps) => Convert.ToInt64(Scalar(sql, ps));

        /// <summary>The client's balance in game 1; 0 without a row.</summary>
        public static decimal Balance(long idClient) => Convert.ToDecimal(Scalar("SELECT Amount FROM Balance WHERE IdGame = 1 AND IdClient = @id", ("@id", idClient)));

        /// <summary>
        /// Takes the highest movement number as the latest movement, or 0 if the client has none.
        /// </summary>
        public static long LastMvt(long idClient) => Long("SELECT MAX(NoMvtGame) FROM MvtGame WHERE IdClient = @id", ("@id", idClient));

        public static long MvtStatus(long noMvtGame) => Long("SELECT Status FROM MvtGameAccount WHERE NoMvtGame = @n", ("@n", noMvtGame));

        /// <summary>
        /// Prefix plus the first ten hex digits of a new GUID, so "pri" gives a 13-character name
        /// and each call yields a fresh login.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>Adds a client whose password is stored as the library stores it: "salt:SHA-256 hex of salt+password".</summary>
        public static long NewClient(string userName, string password, string options = "", decimal balance = 0)
        {
            // The login also fills DocumentNumber, CellPhone and the local part of the mail
            // address, so payments can pass the login as the dni.
            long id = Long(@"INSERT INTO Clients (UserLogin, Password, Name, LastName, Sex, Status, IdDocumentType, DocumentNumber, Email, CellPhone,
 AddAddress, AddPC, IdTown, IdState, IdCountry, BirthDate)
VALUES (@u, CONCAT('ab12:', SHA2(CONCAT('ab12', @p), 256)), 'Juan', 'Pérez', 'M', 'A', 1, @u, CONCAT(@u, '@mail.local'), @u,
 'Calle 1', '1900', 1, 1, 12, '1990-05-01'); SELECT LAST_INSERT_ID();", ("@u", userName), ("@p", password));
            // Every client gets an options row with terms accepted, which the options argument
            // then alters.
            Scalar("INSERT INTO ClientOptions (IdClient, TermsAccepted) VALUES (@id, 1)", ("@id", id));
            // options is spliced into the SET clause as written, so it must be an assignment list
            // such as "CanDeposit = 0".
            if (options != "") Scalar("UPDATE ClientOptions SET " + options + " WHERE IdClient = @id", ("@id", id));
            // The game 1 balance row is written only when the balance is nonzero. Without it,
            // Balance reads 0.
            if (balance != 0) Scalar("INSERT INTO Balance (IdGame, IdClient, Amount) VALUES (1, @id, @a)", ("@id", id), ("@a", balance));
            return id;
        }
    }

    /// <summary>The mails the SMTP receiver printed to .run/smtp.log.</summary>
    static class Mails
    {
        /// <summary>
        /// Four directories up from the test binaries, into the .run folder.
        /// </summary>
        static readonly string Log = Path.Combine(AppContext.BaseDirectory, "../../../../.run/smtp.log");

        /// <summary>The decoded body of the last mail to the address whose body contains mark, waiting for it a little.</summary>
        public static string Last(string to, string mark = "")
        {
            // Up to 50 tries 100 ms apart, about five seconds, before giving up with null.
            for (int i = 0; i < 50; i++)
            {
                string text;
                // FileShare.ReadWrite lets the file be read while the receiver keeps it open for
                // writing.
                using (var reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) text = reader.ReadToEnd();
                // Messages are scanned newest first, so the last matching mail wins.
                foreach (string message in text.Split("---------- MESSAGE FOLLOWS ----------").Reverse())
                {
                    // Keeps only lines of the form b'...' and strips the leading b' and the
                    // closing quote, so b'To: x' becomes To: x.
                    var lines = message.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("b'")).Select(l => l.Substring(2, l.Length - 3)).ToList();
                    // The To header must match exactly.
                    if (!lines.Contains("To: " + to)) continue;
                    // The body is every line after the first empty one, joined without separators
                    // so base64 lines decode as one string.
                    string body = string.Concat(lines.SkipWhile(l => l != "").Skip(1));
                    if (lines.Contains("Content-Transfer-Encoding: base64")) body = Encoding.UTF8.GetString(Convert.FromBase64String(body));
                    // An empty mark matches any body.
                    if (body.Contains(mark)) return body;
                }
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }
    }
}
