// One TDS client session of the SqlServer stub (a stand-in for SQL Server; see Program.cs for the
// SQL rewrites). Handles PRELOGIN, LOGIN7, SQL batch, RPC (sp_executesql and procedures by name),
// transaction manager requests and Attention; each session owns one MariaDB connection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace SqlServerStub
{
    sealed class Session
    {
        const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        const ushort MORE = 1, ERROR = 2, COUNT = 0x10, ATTN = 0x20;

        readonly TcpClient tcp;
        readonly NetworkStream ns;
        readonly MemoryStream o = new();
        readonly BinaryWriter w;
        int packetSize = 4096, pendingSize;
        byte packetId = 1;
        MySqlConnection db;
        MySqlTransaction tx;
        long txId;

        public Session(TcpClient c) { tcp = c; ns = c.GetStream(); w = new BinaryWriter(o); }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var (type, status, data) = ReadMessage();
                    if (data == null) break;
                    if (Program.Trace)
                        Console.WriteLine($"[{tcp.Client.RemoteEndPoint}] type {type} status {status} len {data.Length}: " +
                                          BitConverter.ToString(data, 0, Math.Min(data.Length, 96)));
                    // SQL Server resets the whole session state on this flag, but here only an
                    // open transaction is rolled back, and session settings and temporary tables
                    // on the MariaDB connection stay.
                    if ((status & 0x08) != 0 && tx != null) { try { tx.Rollback(); } catch { } tx = null; } // RESETCONNECTION
                    switch (type)
                    {
                        case 18: PreLogin(); break;
                        case 16: Login(data); break;
                        case 1: Batch(data); break;
                        case 3: Rpc(data); break;
                        case 14: TransactionRequest(data); break;
                        case 6: Done(DONE, ATTN, 0, 0); break; // Attention: the previous request has already finished
                        default: Error(50000, $"TDS packet type {type} is not supported by the stub"); Done(DONE, ERROR, 0, 0); break;
                    }
                    Flush(true);
                    if (pendingSize > 0) { packetSize = pendingSize; pendingSize = 0; }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("session error: " + e); }
            finally
            {
                try { tx?.Dispose(); db?.Dispose(); } catch { }
                tcp.Close();
            }
        }

        // ---- packet layer ----

        void ReadExact(byte[] b, int off, int n)
        {
            while (n > 0) { int k = ns.Read(b, off, n); if (k <= 0) throw new IOException("closed"); off += k; n -= k; }
        }

        (int, int, byte[]) ReadMessage()
        {
            var body = new MemoryStream();
            var h = new byte[8];
            int type = -1, status = 0;
            while (true)
            {
                try { ReadExact(h, 0, 8); } catch (IOException) { return (0, 0, null); }
                if (type < 0) { type = h[0]; status = h[1]; }
                int len = (h[2] << 8) | h[3];
                var b = new byte[len - 8];
                ReadExact(b, 0, b.Length);
                body.Write(b);
                if ((h[1] & 1) != 0) return (type, status, body.ToArray());
            }
        }

        // Sends what is buffered in full packets; with final=true also the rest, marked end-of-message.
        void Flush(bool final)
        {
            int max = packetSize - 8, n = (int)o.Length, off = 0;
            byte[] b = o.GetBuffer();
            var pk = new byte[packetSize];
            while (n - off > max || final)
            {
                int len = Math.Min(max, n - off);
                bool eom = final && off + len == n;
                pk[0] = 4; pk[1] = (byte)(eom ? 1 : 0); pk[2] = (byte)((len + 8) >> 8); pk[3] = (byte)(len + 8);
                // The SPID field is the same fixed value on every session, where SQL Server sends
                // each session's own id.
                pk[4] = 0; pk[5] = 0x33; pk[6] = packetId++; pk[7] = 0;
                Buffer.BlockCopy(b, off, pk, 8, len);
                ns.Write(pk, 0, len + 8);
                off += len;
                if (eom) break;
            }
            Buffer.BlockCopy(b, off, b, 0, n - off);
            o.SetLength(n - off);
            o.Position = n - off;
        }

        // ---- tokens ----

        void Done(byte token, ushort status, ushort curCmd, long count)
        {
            w.Write(token); w.Write(status); w.Write(curCmd); w.Write(count);
        }

        void Error(int number, string msg)
        {
            if (msg.Length > 4000) msg = msg.Substring(0, 4000);
            var m = new MemoryStream(); var e = new BinaryWriter(m);
            e.Write(number); e.Write((byte)1); e.Write((byte)16);
            Tds.UsVarchar(e, msg); Tds.BVarchar(e, "SqlServerStub"); Tds.BVarchar(e, ""); e.Write(1);
            w.Write((byte)0xAA); w.Write((ushort)m.Length); w.Write(m.ToArray());
        }

        void EnvChange(byte type, string newV, string oldV)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (newV.Length + oldV.Length))); w.Write(type);
            Tds.BVarchar(w, newV); Tds.BVarchar(w, oldV);
        }

        void EnvTx(byte type, long id) // 8 = begin, 9 = commit, 10 = rollback
        {
            w.Write((byte)0xE3); w.Write((ushort)11); w.Write(type);
            if (type == 8) { w.Write((byte)8); w.Write(id); w.Write((byte)0); }
            else { w.Write((byte)0); w.Write((byte)8); w.Write(id); }
        }

        // ---- login ----

        void PreLogin()
        {
            // options: VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS; then their data
            byte[][] opts = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            // Encryption is never offered, unlike SQL Server, so a client that requires encryption
            // fails before login.
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++)
            {
                w.Write((byte)i); w.Write((byte)(off >> 8)); w.Write((byte)off);
                w.Write((byte)0); w.Write((byte)opts[i].Length); off += opts[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var x in opts) w.Write(x);
        }

        void Login(byte[] d)
        {
            // Unlike SQL Server, this code never reads or checks the user name and password in
            // LOGIN7, and it only echoes back the database named here, because every session uses
            // the MariaDB database of Program.MariaCs.
            var r = new Rd(d);
            r.P = 4; byte[] ver = r.Bytes(4);
            int size = r.I32();
            r.P = 68; int dbOff = r.U16(), dbLen = r.U16();
            r.P = dbOff; string dbName = r.Str(dbLen);
            try { EnsureDb(); }
            catch (Exception e)
            {
                Error(18456, "Login failed: cannot connect to MariaDB: " + e.Message);
                Done(DONE, ERROR, 0, 0);
                return;
            }
            if (dbName == "") dbName = db.Database;
            EnvChange(1, dbName, "master");
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Col.Collation); w.Write((byte)0);
            // LOGINACK: interface SQL_TSQL, TDS version echoed (sent big-endian), program name and version
            const string prog = "Microsoft SQL Server";
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4)); w.Write((byte)1);
            w.Write(ver.Reverse().ToArray()); Tds.BVarchar(w, prog); w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            size = Math.Clamp(size == 0 ? 4096 : size, 512, 32767);
            EnvChange(4, size.ToString(), "4096");
            Done(DONE, 0, 0, 0);
            pendingSize = size; // used from the next message on
        }

        void EnsureDb()
        {
            if (db != null && db.State == ConnectionState.Open) return;
            try { db?.Dispose(); } catch { }
            tx = null;
            db = new MySqlConnection(Program.MariaCs);
            db.Open();
        }

        // ---- requests ----

        static int SkipHeaders(byte[] d) => d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0; // ALL_HEADERS (TDS 7.2+)

        void Batch(byte[] d)
        {
            int p = SkipHeaders(d);
            string sql = Encoding.Unicode.GetString(d, p, d.Length - p);
            bool err = !Execute(Program.Rewrite(sql), null, DONE, out long affected);
            // SQL Server sends a DONE for each statement of a batch, but here one DONE closes the
            // whole batch with the total row count that MariaDB reports for all of its statements.
            Done(DONE, (ushort)(err ? ERROR : affected >= 0 ? COUNT : 0), 0, Math.Max(affected, 0));
        }

        void Rpc(byte[] d)
        {
            var r = new Rd(d, SkipHeaders(d));
            while (true)
            {
                int nl = r.U16();
                string proc = nl == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Str(nl);
                r.U16(); // option flags
                var ps = new List<(string name, object value)>();
                bool err = false;
                try
                {
                    while (r.More && r.B[r.P] != 0xFF && r.B[r.P] != 0xFE && r.B[r.P] != 0x80)
                    {
                        string name = r.Str(r.U8());
                        r.U8(); // status flags (output parameters are treated as input)
                        ps.Add((name == "" ? "@p" + ps.Count : name, Tds.ReadParam(r)));
                    }
                }
                catch (Exception e) { Error(50000, e.Message); err = true; r.P = r.B.Length; }
                long affected = -1;
                if (!err)
                {
                    string pn = proc.Replace("[", "").Replace("]", "");
                    // The parameter definition string in the second slot is skipped unread, so
                    // declared types and OUTPUT markers have no effect, and the values reach
                    // MariaDB with the types they arrived in.
                    if (pn.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) && ps.Count > 0)
                        err = !Execute(Program.Rewrite(Convert.ToString(ps[0].value)), ps.Skip(2), DONEINPROC, out affected);
                    else if (proc == "?") { Error(50000, "RPC by ProcID other than sp_executesql is not supported by the stub"); err = true; }
                    else
                        err = !Execute("CALL " + pn + "(" + string.Join(", ", ps.Select(x => x.name)) + ")", ps, DONEINPROC, out affected);
                }
                if (!err && affected >= 0) Done(DONEINPROC, MORE | COUNT, 0, affected);
                // SQL Server sends the procedure's RETURN value here, but this session sends 1
                // after an error and 0 otherwise.
                w.Write((byte)0x79); w.Write(err ? 1 : 0); // RETURNSTATUS
                bool last = !r.More;
                if (!last) r.P++; // batch separator: another RPC follows
                Done(DONEPROC, (ushort)((last ? 0 : MORE) | (err ? ERROR : 0)), 0, 0);
                if (last) break;
            }
        }

        // Runs one statement text; writes result sets and errors. Returns false on error.
        bool Execute(string sql, IEnumerable<(string name, object value)> ps, byte doneToken, out long affected)
        {
            affected = -1;
            if (Program.Trace) Console.WriteLine("  SQL: " + sql);
            try
            {
                EnsureDb();
                using var cmd = new MySqlCommand(sql, db, tx) { CommandTimeout = 0 };
                if (ps != null) foreach (var (name, value) in ps) cmd.Parameters.AddWithValue(name, value);
                using var rd = cmd.ExecuteReader();
                do
                {
                    if (rd.FieldCount > 0) SendResultSet(rd, doneToken);
                } while (rd.NextResult());
                affected = rd.RecordsAffected;
                return true;
            }
            catch (Exception e) when (e is MySqlException || e is InvalidOperationException || e is NotSupportedException
                                      || e is InvalidCastException || e is OverflowException || e is FormatException)
            {
                // MariaDB's own error numbers are sent as they are, so they differ from the
                // numbers SQL Server gives for the same failure, such as a duplicate key.
                Error(e is MySqlException me && me.Number > 0 ? me.Number : 50000, e.Message);
                return false;
            }
        }

        void SendResultSet(MySqlDataReader rd, byte doneToken)
        {
            var schema = rd.GetColumnSchema();
            var cols = new Col[rd.FieldCount];
            for (int i = 0; i < cols.Length; i++)
            {
                DbColumn s = schema[i];
                Type t = rd.GetFieldType(i);
                if (t == typeof(ulong) && s.DataTypeName == "BIT" && s.ColumnSize == 1) t = typeof(bool); // BIT(1) -> bit
                cols[i] = Col.From(rd.GetName(i), t, s.ColumnSize, s.NumericPrecision, s.NumericScale);
            }
            w.Write((byte)0x81); w.Write((ushort)cols.Length);
            foreach (var c in cols) c.WriteMeta(w);
            var vals = new object[cols.Length];
            long n = 0;
            while (rd.Read())
            {
                rd.GetValues(vals);
                w.Write((byte)0xD1);
                for (int i = 0; i < cols.Length; i++) cols[i].WriteValue(w, vals[i]);
                n++;
                if (o.Length >= packetSize) Flush(false);
            }
            Done(doneToken, MORE | COUNT, 0xC1, n);
        }

        void TransactionRequest(byte[] d)
        {
            var r = new Rd(d, SkipHeaders(d));
            int type = r.U16();
            try
            {
                EnsureDb();
                switch (type)
                {
                    case 5: Begin(r.U8()); r.Str(r.U8()); break;
                    case 7:
                    case 8:
                        string name = r.Str(r.U8());
                        if (type == 8 && name != "" && tx != null) { tx.Rollback(name); break; } // to a savepoint
                        if (tx != null)
                        {
                            if (type == 7) tx.Commit(); else tx.Rollback();
                            tx.Dispose(); tx = null;
                        }
                        EnvTx((byte)(type == 7 ? 9 : 10), txId);
                        if (r.More && (r.U8() & 1) != 0) { Begin(r.U8()); r.Str(r.U8()); }
                        break;
                    case 9: if (tx != null) tx.Save(r.Str(r.U8())); break;
                    default: throw new NotSupportedException($"transaction request {type} is not supported by the stub");
                }
                Done(DONE, 0, 0, 0);
            }
            catch (Exception e) when (e is MySqlException || e is InvalidOperationException || e is NotSupportedException)
            {
                Error(e is MySqlException me ? me.Number : 50000, e.Message);
                Done(DONE, ERROR, 0, 0);
            }
        }

        void Begin(byte iso)
        {
            if (tx != null) throw new InvalidOperationException("A transaction is already active on this session.");
            var il = iso switch
            {
                1 => IsolationLevel.ReadUncommitted, 2 => IsolationLevel.ReadCommitted, 3 => IsolationLevel.RepeatableRead,
                4 => IsolationLevel.Serializable, 5 => IsolationLevel.Snapshot, _ => IsolationLevel.Unspecified,
            };
            tx = db.BeginTransaction(il);
            EnvTx(8, ++txId);
        }
    }
}
