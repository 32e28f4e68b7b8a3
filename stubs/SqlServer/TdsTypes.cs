// TDS data types for the SqlServer stub (a stand-in for SQL Server; see Program.cs):
// mapping MariaDB result columns to TDS column types and values, and decoding typed RPC parameters.
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStub
{
    // Cursor over a request payload (little-endian).
    sealed class Rd
    {
        public readonly byte[] B; public int P;
        public Rd(byte[] b, int p = 0) { B = b; P = p; }
        public bool More => P < B.Length;
        public byte U8() => B[P++];
        public ushort U16() { P += 2; return BitConverter.ToUInt16(B, P - 2); }
        public int I32() { P += 4; return BitConverter.ToInt32(B, P - 4); }
        public long I64() { P += 8; return BitConverter.ToInt64(B, P - 8); }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(B, P, r, 0, n); P += n; return r; }
        public string Str(int chars) { P += chars * 2; return Encoding.Unicode.GetString(B, P - chars * 2, chars * 2); }
        public ulong UN(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)B[P++] << (8 * i); return v; }
    }

    // One result column: TDS type byte, max length (or 0xFFFF for PLP "max"), precision/scale.
    sealed class Col
    {
        public string Name; public byte Type; public int Len; public byte Prec, Scale;

        public static Col From(string name, Type t, int? size, int? prec, int? scale)
        {
            var c = new Col { Name = name ?? "" };
            // All text columns go out as nvarchar and all date and time columns as datetime,
            // whatever their MariaDB type, so dates are clamped to the datetime range and rounded
            // to 1/300 second, where SQL Server would send varchar, date or datetime2 columns as
            // those types.
            if (t == typeof(bool)) { c.Type = 0x68; c.Len = 1; }                                   // BITN
            else if (t == typeof(byte)) { c.Type = 0x26; c.Len = 1; }                              // INTN tinyint
            else if (t == typeof(sbyte) || t == typeof(short)) { c.Type = 0x26; c.Len = 2; }
            else if (t == typeof(ushort) || t == typeof(int)) { c.Type = 0x26; c.Len = 4; }
            else if (t == typeof(uint) || t == typeof(long)) { c.Type = 0x26; c.Len = 8; }
            else if (t == typeof(ulong)) { c.Type = 0x6C; c.Len = 17; c.Prec = 20; }               // NUMERICN(20,0)
            else if (t == typeof(decimal))
            {
                c.Type = 0x6A; c.Len = 17;                                                         // DECIMALN
                c.Prec = (byte)Math.Clamp(prec ?? 38, 1, 38);
                // MariaDB allows DECIMAL(65,30); past precision 38 keep at most 8 decimals so values fit .NET decimal
                c.Scale = (byte)Math.Clamp(scale ?? 0, 0, prec > 38 ? Math.Min(8, (int)c.Prec) : c.Prec);
            }
            else if (t == typeof(float)) { c.Type = 0x6D; c.Len = 4; }                             // FLTN real
            else if (t == typeof(double)) { c.Type = 0x6D; c.Len = 8; }                            // FLTN float
            else if (t == typeof(DateTime)) { c.Type = 0x6F; c.Len = 8; }                          // DATETIMN
            else if (t == typeof(Guid)) { c.Type = 0x24; c.Len = 16; }                             // uniqueidentifier
            else if (t == typeof(byte[])) { c.Type = 0xA5; c.Len = size > 0 && size <= 8000 ? size.Value : 0xFFFF; }
            else { c.Type = 0xE7; c.Len = size > 0 && size <= 4000 ? 8000 : 0xFFFF; }               // NVARCHAR
            return c;
        }

        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        public void WriteMeta(BinaryWriter w)
        {
            w.Write(0u);             // UserType
            // Every column is marked nullable, whereas SQL Server marks each column by its
            // definition.
            w.Write((ushort)0x0009); // Flags: nullable, updateable unknown
            w.Write(Type);
            if (Type == 0xE7 || Type == 0xA5) w.Write((ushort)Len); else w.Write((byte)Len);
            if (Type == 0x6A || Type == 0x6C) { w.Write(Prec); w.Write(Scale); }
            // The same collation is sent for every text column, whatever the character set of the
            // MariaDB column.
            if (Type == 0xE7) w.Write(Collation);
            Tds.BVarchar(w, Name);
        }

        static readonly DateTime Epoch = new(1900, 1, 1), MinDt = new(1753, 1, 1), MaxDt = new(9999, 12, 31, 23, 59, 59, 997);

        public void WriteValue(BinaryWriter w, object v)
        {
            bool nul = v == null || v is DBNull;
            if (Type == 0xE7 || Type == 0xA5)
            {
                byte[] b = nul ? null : v is byte[] bb ? bb
                    : Encoding.Unicode.GetBytes(v is string s ? s : Convert.ToString(v, CultureInfo.InvariantCulture));
                if (Len != 0xFFFF)
                {
                    if (b != null && b.Length > Len) Array.Resize(ref b, Len); // never more than declared (keeps the stream valid)
                    w.Write((ushort)(b == null ? 0xFFFF : b.Length)); if (b != null) w.Write(b); return;
                }
                if (b == null) { w.Write(ulong.MaxValue); return; }                                // PLP_NULL
                w.Write((ulong)b.Length);
                if (b.Length > 0) { w.Write((uint)b.Length); w.Write(b); }
                w.Write(0u);                                                                       // PLP terminator
                return;
            }
            if (nul) { w.Write((byte)0); return; }
            w.Write((byte)Len);
            switch (Type)
            {
                case 0x26:
                    long l = Convert.ToInt64(v);
                    for (int i = 0; i < Len; i++) w.Write((byte)(l >> (8 * i)));
                    break;
                case 0x68: w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
                case 0x6D: if (Len == 4) w.Write(Convert.ToSingle(v)); else w.Write(Convert.ToDouble(v)); break;
                case 0x24: w.Write(((Guid)v).ToByteArray()); break;
                case 0x6F:
                    DateTime d = (DateTime)v;
                    if (d < MinDt) d = MinDt; else if (d > MaxDt) d = MaxDt;
                    int days = (d.Date - Epoch).Days;
                    long t = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (t >= 300L * 86400) { days++; t = 0; }
                    w.Write(days); w.Write((uint)t);
                    break;
                default: // DECIMALN / NUMERICN, always 17 bytes: sign + 16-byte magnitude
                    int[] bits = decimal.GetBits(Convert.ToDecimal(v));
                    var m = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
                    int e = (bits[3] >> 16) & 0xFF;
                    m = Scale >= e ? m * BigInteger.Pow(10, Scale - e) : m / BigInteger.Pow(10, e - Scale);
                    w.Write((byte)(bits[3] < 0 && !m.IsZero ? 0 : 1));
                    var mb = new byte[16];
                    m.ToByteArray(true).AsSpan(0, Math.Min(16, m.GetByteCount(true))).CopyTo(mb);
                    w.Write(mb);
                    break;
            }
        }
    }

    static class Tds
    {
        public static void BVarchar(BinaryWriter w, string s) { s ??= ""; w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
        public static void UsVarchar(BinaryWriter w, string s) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

        static readonly DateTime Epoch = new(1900, 1, 1), Day1 = new(1, 1, 1);
        static readonly BigInteger Max96 = (BigInteger.One << 96) - 1;

        static decimal Dec(BigInteger m, int scale, bool neg)
        {
            // Values with more than 28 decimal places, or too large for a .NET decimal, lose their
            // last digits here, while SQL Server keeps up to 38 digits of precision.
            while (m > Max96 || scale > 28) { m /= 10; scale--; }
            var b = new byte[12];
            m.ToByteArray(true).AsSpan().CopyTo(b);
            return new decimal(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), neg, (byte)scale);
        }

        static DateTime DateTime8(Rd r) { int days = r.I32(); long t = (uint)r.I32(); return Epoch.AddDays(days).AddTicks((long)Math.Round(t * 1e7 / 300)); }
        static decimal Money8(Rd r) { long hi = r.I32(); long lo = (uint)r.I32(); return ((hi << 32) | lo) / 10000m; }

        static byte[] Plp(Rd r)
        {
            if ((ulong)r.I64() == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int n; (n = r.I32()) != 0;) ms.Write(r.Bytes(n));
            return ms.ToArray();
        }

        // Reads TYPE_INFO + value of one RPC parameter; returns a .NET value or DBNull.
        public static object ReadParam(Rd r)
        {
            byte t = r.U8();
            switch (t)
            {
                case 0x1F: return DBNull.Value;                          // NULLTYPE
                case 0x30: return r.U8();                                // INT1
                case 0x32: return r.U8() != 0;                           // BIT
                case 0x34: return (short)r.U16();                        // INT2
                case 0x38: return r.I32();                               // INT4
                case 0x7F: return r.I64();                               // INT8
                case 0x3B: return BitConverter.Int32BitsToSingle(r.I32()); // FLT4
                case 0x3E: return BitConverter.Int64BitsToDouble(r.I64()); // FLT8
                case 0x3C: return Money8(r);                             // MONEY
                case 0x7A: return r.I32() / 10000m;                      // MONEY4
                case 0x3D: return DateTime8(r);                          // DATETIME
                case 0x3A: { int d = r.U16(); return Epoch.AddDays(d).AddMinutes(r.U16()); } // SMALLDATETIME
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                {
                    r.U8(); int len = r.U8();
                    if (len == 0) return DBNull.Value;
                    switch (t)
                    {
                        case 0x26: return len == 1 ? r.U8() : len == 2 ? (short)r.U16() : len == 4 ? r.I32() : (object)r.I64();
                        case 0x68: return r.U8() != 0;
                        case 0x6D: return len == 4 ? BitConverter.Int32BitsToSingle(r.I32()) : (object)BitConverter.Int64BitsToDouble(r.I64());
                        case 0x6E: return len == 4 ? r.I32() / 10000m : Money8(r);
                        case 0x6F: if (len == 4) { int d = r.U16(); return Epoch.AddDays(d).AddMinutes(r.U16()); } return DateTime8(r);
                        default: return new Guid(r.Bytes(16)).ToString();
                    }
                }
                case 0x6A: case 0x6C: case 0x37: case 0x3F:
                {
                    r.U8(); r.U8(); int scale = r.U8(); int len = r.U8();
                    if (len == 0) return DBNull.Value;
                    bool neg = r.U8() == 0;
                    return Dec(new BigInteger(r.Bytes(len - 1), true), scale, neg);
                }
                case 0x28: { int len = r.U8(); return len == 0 ? DBNull.Value : Day1.AddDays(r.UN(3)); } // DATE
                case 0x29: case 0x2A: case 0x2B:                                                     // TIME, DATETIME2, DATETIMEOFFSET
                {
                    int scale = r.U8(); int len = r.U8();
                    if (len == 0) return DBNull.Value;
                    int tl = len - (t == 0x29 ? 0 : t == 0x2A ? 3 : 5);
                    var ts = new TimeSpan((long)r.UN(tl) * (long)Math.Pow(10, 7 - scale));
                    if (t == 0x29) return ts;
                    DateTime d = Day1.AddDays(r.UN(3)).Add(ts);
                    // The offset itself is dropped and the parameter reaches MariaDB as a plain
                    // DateTime, unlike SQL Server, which keeps a datetimeoffset value together
                    // with its offset.
                    if (t == 0x2B) d = d.AddMinutes((short)r.U16()); // UTC -> local time of the offset
                    return d;
                }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:                   // (N)VARCHAR/(N)CHAR/VARBINARY/BINARY
                {
                    int max = r.U16();
                    bool chr = t != 0xA5 && t != 0xAD;
                    // The collation is skipped and non-Unicode text is always decoded as Latin-1,
                    // whereas SQL Server decodes it with the code page of the collation sent.
                    if (chr) r.Bytes(5);
                    byte[] v;
                    if (max == 0xFFFF) v = Plp(r);
                    else { int len = r.U16(); v = len == 0xFFFF ? null : r.Bytes(len); }
                    if (v == null) return DBNull.Value;
                    return !chr ? v : t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(v) : (object)Encoding.Latin1.GetString(v);
                }
                case 0x23: case 0x63: case 0x22:                                                    // TEXT, NTEXT, IMAGE
                {
                    r.I32(); if (t != 0x22) r.Bytes(5);
                    int len = r.I32();
                    if (len == -1) return DBNull.Value;
                    byte[] v = r.Bytes(len);
                    return t == 0x22 ? v : t == 0x63 ? Encoding.Unicode.GetString(v) : (object)Encoding.Latin1.GetString(v);
                }
                default: throw new NotSupportedException($"TDS parameter type 0x{t:X2} is not supported by the stub");
            }
        }
    }
}
