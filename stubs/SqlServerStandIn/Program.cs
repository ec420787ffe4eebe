// SqlServerStandIn: a stand-in for SQL Server, for this project's tests and README example only.
// It speaks TDS 7.4 on 127.0.0.1, as Mono's System.Data.SqlClient uses it (PRELOGIN without
// encryption, LOGIN7 with any login, SQL batches, RPC sp_executesql, transaction requests), and
// executes the statements on SQLite (Microsoft.Data.Sqlite), translating T-SQL dialect only.
// Usage: dotnet SqlServerStandIn.dll <port> <schema.sql> [rows.sql ...]   (port 0: any free port)
// It loads the schema, then any files of plain INSERTs, into a new database (a temporary file), prints one line
// "listening on 127.0.0.1:<port>" and serves until it is killed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

static class Program
{
    static string dbPath;
    static PosixSignalRegistration[] signals;

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: dotnet SqlServerStandIn.dll <port> <schema.sql> [rows.sql ...]");
            return 2;
        }
        if (!File.Exists(args[1]))
        {
            Console.Error.WriteLine("no schema file " + args[1]);
            return 1;
        }
        RemoveStaleDatabases();
        dbPath = Path.Combine(Path.GetTempPath(), "SqlServerStandIn-" + Environment.ProcessId + ".db");
        signals = new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT }.Select(s => PosixSignalRegistration.Create(s, c => RemoveDatabase(dbPath))).ToArray();
        using (var conn = Open())
        {
            string rows = string.Concat(args.Skip(2).Select(File.ReadAllText));
            if (raw.sqlite3_exec(conn.Handle, "PRAGMA journal_mode=WAL;" + Dialect.Schema(File.ReadAllText(args[1])) + rows, out string error) != 0)
            {
                Console.Error.WriteLine("schema " + args[1] + ": " + error);
                RemoveDatabase(dbPath);
                return 1;
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.Out.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        Console.Out.Flush();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }

    // One SQLite connection for each client connection; all share the database file (WAL).
    public static SqliteConnection Open()
    {
        var conn = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
        conn.Open();
        // SQL Server's default collation: case-insensitive, trailing spaces ignored.
        conn.CreateCollation("CI", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        raw.sqlite3_busy_timeout(conn.Handle, 5000); // well under SqlCommand's 30 s timeout
        raw.sqlite3_db_config(conn.Handle, raw.SQLITE_DBCONFIG_DQS_DML, 0, out int _); // "x" is a name, never a string
        raw.sqlite3_exec(conn.Handle, "PRAGMA synchronous=OFF");
        return conn;
    }

    static void RemoveDatabase(string path)
    {
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            File.Delete(path + suffix);
        }
    }

    // A stand-in that was killed leaves its database behind: remove those whose process is gone.
    static void RemoveStaleDatabases()
    {
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), "SqlServerStandIn-*.db"))
        {
            var m = Regex.Match(Path.GetFileName(file), @"^SqlServerStandIn-(\d+)\.db$");
            if (m.Success && !Directory.Exists("/proc/" + m.Groups[1].Value))
            {
                RemoveDatabase(file);
            }
        }
    }
}

// A statement that fails: it goes back to the client as an ERROR token (SqlException there).
class SqlError : Exception
{
    public readonly int Number;

    public SqlError(int number, string message) : base(message)
    {
        Number = number;
    }
}

// T-SQL dialect to SQLite, without changing what a statement means.
static class Dialect
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    const string Hint = @"(?:NOLOCK|XLOCK|ROWLOCK|UPDLOCK|HOLDLOCK|PAGLOCK|TABLOCK|TABLOCKX|READPAST|READUNCOMMITTED|READCOMMITTED|REPEATABLEREAD|SERIALIZABLE|NOWAIT)";
    static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", I);
    static readonly Regex IsNull = new Regex(@"\bISNULL\s*\(", I);
    static readonly Regex GetDate = new Regex(@"\bGETDATE\s*\(\s*\)", I);
    static readonly Regex TableHint = new Regex(@"\bWITH\s*\(\s*" + Hint + @"(?:\s*,\s*" + Hint + @")*\s*\)", I);
    static readonly Regex ConvertDecimal = new Regex(@"\bCONVERT\s*\(\s*(?:DECIMAL|NUMERIC)\s*(?:\(\s*\d+\s*(?:,\s*(\d+)\s*)?\))?\s*,", I);

    // The schema file, in the DDL that SQL Server and SQLite share: (MAX) becomes (-1), and text
    // columns compare as SQL Server does and refuse text longer than declared.
    public static string Schema(string ddl)
    {
        ddl = Regex.Replace(ddl, @"\(\s*MAX\s*\)", "(-1)", I);
        ddl = Regex.Replace(ddl, @"(\[?\w+\]?)\s+N?(?:VAR)?CHAR\s*\(\s*(\d+)\s*\)", "$0 COLLATE CI CHECK(length($1)<=$2)", I);
        return Regex.Replace(ddl, @"\bN?(?:VAR)?CHAR\s*\(\s*-1\s*\)|\bN?TEXT\b", "$0 COLLATE CI", I);
    }

    // One SQLite statement for each statement of the batch.
    public static List<string> Translate(string sql)
    {
        // Literals, quoted names and comments are set aside, so that rewrites and ';' see code only.
        var saved = new List<string>();
        var code = new StringBuilder();
        for (int i = 0; i < sql.Length;)
        {
            char c = sql[i];
            char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            int end = c == '\'' ? Close(sql, i, '\'') : c == '"' ? Close(sql, i, '"') : c == '[' ? Close(sql, i, ']')
                : c == '-' && next == '-' ? EndOf(sql, "\n", i)
                : c == '/' && next == '*' ? EndOf(sql, "*/", i) : -1;
            if (end < 0 || c == '-' || c == '/')
            {
                code.Append(end < 0 ? c : ' '); // a comment is a space
                i = end < 0 ? i + 1 : end;
                continue;
            }
            if (c == '\'' && code.Length > 0 && char.ToUpperInvariant(code[^1]) == 'N'
                && (code.Length == 1 || !(char.IsLetterOrDigit(code[^2]) || "_@#$".IndexOf(code[^2]) >= 0)))
            {
                code.Length--; // N'...' is '...'
            }
            code.Append('\u0001').Append(saved.Count).Append('\u0002');
            saved.Add(sql.Substring(i, end - i));
            i = end;
        }
        var statements = new List<string>();
        foreach (var part in code.ToString().Split(';'))
        {
            if (part.Trim().Length == 0)
            {
                continue;
            }
            string s = part;
            // TOP is rewritten only right after the statement's first SELECT, so TOP in a
            // subquery, UPDATE or DELETE reaches SQLite unchanged, as all other T-SQL does.
            var top = Top.Match(s);
            if (top.Success)
            {
                s = "SELECT " + s.Substring(top.Length) + " LIMIT " + top.Groups[1].Value + top.Groups[2].Value;
            }
            s = IsNull.Replace(s, "IFNULL(");
            // GETDATE becomes local time as text here, so it is a string to SQLite, where SQL
            // Server gives a datetime value.
            s = GetDate.Replace(s, "strftime('%Y-%m-%d %H:%M:%f','now','localtime')");
            s = TableHint.Replace(s, " ");
            Match m;
            while ((m = ConvertDecimal.Match(s)).Success)
            {
                // CONVERT(Decimal, x) is decimal(18,0): x rounded half away from zero, as SQLite's ROUND does.
                int start = m.Index + m.Length, j = start;
                for (int depth = 1; j < s.Length && depth > 0; j++)
                {
                    depth += s[j] == '(' ? 1 : s[j] == ')' ? -1 : 0;
                }
                string x = s.Substring(start, Math.Max(0, j - 1 - start));
                string scale = m.Groups[1].Success ? m.Groups[1].Value : "0";
                s = s.Substring(0, m.Index) + (scale == "0" ? "CAST(ROUND(" + x + ") AS INTEGER)" : "ROUND(" + x + "," + scale + ")") + s.Substring(j);
            }
            statements.Add(Regex.Replace(s, "\u0001(\\d+)\u0002", k => saved[int.Parse(k.Groups[1].Value)]));
        }
        return statements;
    }

    static int Close(string s, int i, char quote)
    {
        for (int j = i + 1; j < s.Length; j++)
        {
            if (s[j] == quote)
            {
                if (j + 1 < s.Length && s[j + 1] == quote)
                {
                    j++;
                }
                else
                {
                    return j + 1;
                }
            }
        }
        return s.Length;
    }

    static int EndOf(string s, string mark, int i)
    {
        int j = s.IndexOf(mark, i + 2, StringComparison.Ordinal);
        return j < 0 ? s.Length : j + mark.Length;
    }
}

// The SQL Server type that a result column is sent with (always a NULL-able TDS type).
class Column
{
    public string Name;
    public byte Type;   // 0x26 INTN, 0x68 BITN, 0x6D FLTN, 0x6F DATETIMN, 0x6A DECIMALN, 0xE7 NVARCHAR, 0xA5 BIGVARBINARY
    public int Size;    // INTN bytes; NVARCHAR characters; VARBINARY bytes
    public byte Precision, Scale;
    public bool Plp;    // (MAX): sent in PLP chunks

    static Column Make(byte type, int size = 0, int precision = 0, int scale = 0) =>
        new Column { Type = type, Size = size, Precision = (byte)precision, Scale = (byte)scale };

    static Column Text(byte type, int size, int limit) =>
        new Column { Type = type, Size = size, Plp = size < 0 || size > limit };

    // From the column's declared type in the schema, e.g. DECIMAL(18,2) or NVARCHAR(-1).
    public static Column FromDeclared(string declared)
    {
        var m = Regex.Match(declared ?? "", @"^\s*(\w+)[\w\s]*(?:\(\s*(-?\d+)\s*(?:,\s*(\d+)\s*)?\))?");
        int a = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        int b = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
        switch (m.Groups[1].Value.ToUpperInvariant())
        {
            // SMALLINT and TINYINT go out as 4-byte INTN here, so the client reads Int32 where SQL
            // Server sends them as Int16 and Byte.
            case "INT": case "INTEGER": case "SMALLINT": case "TINYINT": return Make(0x26, 4);
            case "BIGINT": return Make(0x26, 8);
            case "BIT": return Make(0x68, 1);
            case "FLOAT": case "REAL": case "DOUBLE": return Make(0x6D, 8);
            // DATETIME2 and DATE go out as DATETIME here, with its 1/300 s steps, so the client
            // reads DateTime for a DATE and loses DATETIME2's finer fractions. SQL Server sends
            // each as its own type.
            case "DATETIME": case "SMALLDATETIME": case "DATETIME2": case "DATE": return Make(0x6F, 8);
            case "DECIMAL": case "NUMERIC": return Make(0x6A, 17, a > 0 ? a : 18, b);
            // MONEY goes out as DECIMAL(19,4) here, where SQL Server sends its MONEY type; the
            // client reads a decimal either way.
            case "MONEY": return Make(0x6A, 17, 19, 4);
            // VARCHAR and CHAR go out as NVARCHAR, and CHAR values come back as stored, not padded
            // with spaces to the declared length as SQL Server pads them.
            case "NVARCHAR": case "NCHAR": case "VARCHAR": case "CHAR": return Text(0xE7, a != 0 ? a : 4000, 4000);
            case "NTEXT": case "TEXT": return Text(0xE7, -1, 4000);
            case "VARBINARY": case "BINARY": return Text(0xA5, a != 0 ? a : 8000, 8000);
            case "IMAGE": case "BLOB": return Text(0xA5, -1, 8000);
            // Other declared types, such as UNIQUEIDENTIFIER, fall back to FromValues, so a value
            // stored as text reads as a string where SQL Server sends a typed value.
            default: return null;
        }
    }

    // An expression column has no declared type: its values give it.
    public static Column FromValues(List<object[]> rows, int i)
    {
        // SQL Server types an expression column from the expression; here only the values count,
        // so a column holding only NULLs, or one from a query with no rows, goes out as
        // NVARCHAR(4000).
        bool text = false, blob = false, real = false, integer = false, big = false;
        foreach (var row in rows)
        {
            switch (row[i])
            {
                case string: text = true; break;
                case byte[]: blob = true; break;
                case double: real = true; break;
                case long l: integer = true; big |= l < int.MinValue || l > int.MaxValue; break;
            }
        }
        return text ? Text(0xE7, 4000, 4000) : blob ? Text(0xA5, -1, 8000) : real ? Make(0x6D, 8)
            : integer ? Make(0x26, big ? 8 : 4) : Text(0xE7, 4000, 4000);
    }

    public void WriteInfo(TdsWriter w)
    {
        w.I32(0);      // user type
        // Every column is flagged nullable here; SQL Server clears the flag for a NOT NULL column.
        w.U16(0x0001); // flags: nullable
        w.B(Type);
        switch (Type)
        {
            case 0xE7: w.U16(Plp ? 0xFFFF : Size * 2); w.Bytes(Session.Collation); break;
            case 0xA5: w.U16(Plp ? 0xFFFF : Size); break;
            case 0x6A: w.B(17); w.B(Precision); w.B(Scale); break;
            default: w.B(Size); break;
        }
        w.BVarChar(Name.Length > 128 ? Name.Substring(0, 128) : Name);
    }

    public void WriteValue(TdsWriter w, object v)
    {
        var inv = CultureInfo.InvariantCulture;
        if (v == null)
        {
            if (Type == 0xE7 || Type == 0xA5)
            {
                if (Plp) w.I64(-1); else w.U16(0xFFFF);
            }
            else
            {
                w.B(0);
            }
            return;
        }
        switch (Type)
        {
            case 0x26:
                w.B(Size);
                if (Size == 4) w.I32(Convert.ToInt32(v, inv)); else w.I64(Convert.ToInt64(v, inv));
                break;
            case 0x68:
                w.B(1);
                w.B(Convert.ToInt64(v, inv) != 0 ? 1 : 0);
                break;
            case 0x6D:
                w.B(8);
                w.I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv)));
                break;
            case 0x6F:
                // days since 1900-01-01, then 1/300 s since midnight
                var t = DateTime.Parse(Convert.ToString(v, inv), inv);
                int days = (t.Date - new DateTime(1900, 1, 1)).Days;
                int ticks = (int)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300 * 86400)
                {
                    days++;
                    ticks = 0;
                }
                w.B(8);
                w.I32(days);
                w.I32(ticks);
                break;
            case 0x6A:
                // stored as INTEGER or REAL (NUMERIC affinity): back to the declared scale
                decimal d = v is string s ? decimal.Parse(s, NumberStyles.Float, inv) : Convert.ToDecimal(v, inv);
                d = Math.Round(d, Scale, MidpointRounding.AwayFromZero);
                var magnitude = BigInteger.Abs(new BigInteger(d * (decimal)Math.Pow(10, Scale)));
                var bytes = new byte[16];
                magnitude.ToByteArray(true).CopyTo(bytes, 0);
                w.B(17);
                w.B(d < 0 ? 0 : 1);
                w.Bytes(bytes);
                break;
            default:
                var data = Type == 0xA5 && v is byte[] blob ? blob : Encoding.Unicode.GetBytes(Convert.ToString(v, inv));
                if (Plp)
                {
                    w.I64(data.Length);
                    if (data.Length > 0)
                    {
                        w.I32(data.Length);
                        w.Bytes(data);
                    }
                    w.I32(0);
                }
                else
                {
                    w.U16(data.Length);
                    w.Bytes(data);
                }
                break;
        }
    }
}

class TdsWriter
{
    readonly MemoryStream ms = new MemoryStream();

    public void B(int v) => ms.WriteByte((byte)v);
    public void U16(int v) { B(v); B(v >> 8); }
    public void I32(int v) { U16(v); U16(v >> 16); }
    public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    public void BVarChar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public byte[] ToArray() => ms.ToArray();

    // A token with a USHORT length before its body.
    public void Token(int token, Action<TdsWriter> body)
    {
        var t = new TdsWriter();
        body(t);
        var b = t.ToArray();
        B(token);
        U16(b.Length);
        Bytes(b);
    }

    // DONE 0xFD, DONEPROC 0xFE, DONEINPROC 0xFF; status 0x01 more, 0x02 error, 0x10 count, 0x20 attention
    public void Done(int token, int status, int command, long count)
    {
        B(token);
        U16(status);
        U16(command);
        I64(count);
    }

    public void EnvChange(int type, string newValue, string oldValue) =>
        Token(0xE3, t => { t.B(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void EnvChange(int type, byte[] newValue, byte[] oldValue) =>
        Token(0xE3, t => { t.B(type); t.B(newValue.Length); t.Bytes(newValue); t.B(oldValue.Length); t.Bytes(oldValue); });

    public void Error(int number, string message) =>
        Token(0xAA, t =>
        {
            // The state, class 16 and line number 1 are fixed here, and the server name is always
            // SqlServerStandIn, while SQL Server sends each error's own state, severity and line.
            t.I32(number);
            t.B(1);  // state
            t.B(16); // class: the client raises SqlException
            t.UsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
            t.BVarChar("SqlServerStandIn");
            t.BVarChar("");
            t.I32(1);
        });
}

// Reads the typed values of an RPC request.
class TdsReader
{
    readonly byte[] d;
    public int Pos;

    public TdsReader(byte[] data, int pos)
    {
        d = data;
        Pos = pos;
    }

    public bool More => Pos < d.Length;
    public int B() => d[Pos++];
    public int U16() { Pos += 2; return BitConverter.ToUInt16(d, Pos - 2); }
    public int I32() { Pos += 4; return BitConverter.ToInt32(d, Pos - 4); }
    public long I64() { Pos += 8; return BitConverter.ToInt64(d, Pos - 8); }
    public byte[] Bytes(int n) { Pos += n; return d.AsSpan(Pos - n, n).ToArray(); }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(2 * n));

    public object Value()
    {
        int type = B();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6A: case 0x6C: // INTN BITN FLTN DATETIMN DECIMALN NUMERICN
            {
                B();
                int scale = 0;
                if (type == 0x6A || type == 0x6C)
                {
                    B();
                    scale = B();
                }
                int n = B();
                if (n == 0)
                {
                    return null;
                }
                if (type == 0x26 || type == 0x68)
                {
                    return n == 1 ? B() : n == 2 ? (short)U16() : n == 4 ? I32() : I64();
                }
                if (type == 0x6D)
                {
                    return n == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8));
                }
                if (type == 0x6F)
                {
                    return n == 4 ? new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16())
                        : new DateTime(1900, 1, 1).AddDays(I32()).AddTicks((long)Math.Round(I32() * (double)TimeSpan.TicksPerSecond / 300));
                }
                bool positive = B() == 1;
                var m = new byte[16];
                Bytes(n - 1).CopyTo(m, 0);
                return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positive, (byte)scale);
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
            {
                int max = U16();
                if (type != 0xA5 && type != 0xAD)
                {
                    Bytes(5); // collation
                }
                byte[] data;
                if (max == 0xFFFF)
                {
                    // PLP: total length (or NULL), then chunks up to a zero-length one
                    if (I64() == -1)
                    {
                        return null;
                    }
                    var chunks = new MemoryStream();
                    for (int n; (n = I32()) != 0;)
                    {
                        chunks.Write(Bytes(n));
                    }
                    data = chunks.ToArray();
                }
                else
                {
                    int n = U16();
                    if (n == 0xFFFF)
                    {
                        return null;
                    }
                    data = Bytes(n);
                }
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data)
                    : type == 0xA7 || type == 0xAF ? Encoding.Latin1.GetString(data) : data;
            }
            case 0x63: case 0x23: case 0x22: // NTEXT TEXT IMAGE (a long @stmt is sent as NTEXT)
            {
                I32();
                if (type != 0x22)
                {
                    Bytes(5);
                }
                int n = I32();
                if (n == -1)
                {
                    return null;
                }
                var data = Bytes(n);
                return type == 0x63 ? Encoding.Unicode.GetString(data) : type == 0x23 ? Encoding.Latin1.GetString(data) : data;
            }
            default:
                throw new SqlError(50000, "parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in");
        }
    }
}

// One client connection.
class Session
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    readonly TcpClient client;
    NetworkStream net;
    sqlite3 db;
    long transaction;
    byte packetNumber;

    public Session(TcpClient client)
    {
        this.client = client;
    }

    public void Run()
    {
        try
        {
            using (client)
            using (var conn = Program.Open())
            {
                net = client.GetStream();
                db = conn.Handle;
                while (true)
                {
                    var (type, status, data) = Receive();
                    // Only an open transaction is rolled back on a reset here; SQL Server's reset
                    // also drops the session's temporary tables and restores its SET options.
                    if ((status & 0x08) != 0 && raw.sqlite3_get_autocommit(db) == 0)
                    {
                        raw.sqlite3_exec(db, "ROLLBACK"); // a pooled connection is reset
                    }
                    var w = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(data, w); break;
                        case 0x01: Run(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), null, w, false); break;
                        case 0x03: Rpc(data, w); break;
                        case 0x0E: TransactionRequest(data, w); break;
                        // Nothing is cancelled here: each request has run to its end before the
                        // next packet is read, whereas SQL Server stops a request that is still
                        // running.
                        case 0x06: w.Done(0xFD, 0x20, 0, 0); break; // attention
                        default: throw new InvalidDataException("TDS packet type " + type);
                    }
                    Send(w.ToArray());
                }
            }
        }
        catch (Exception e) when (e is EndOfStreamException || e is IOException)
        {
            // the client closed the connection
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }

    // A request may span several packets: the last one has status bit 0x01.
    (int, int, byte[]) Receive()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        int status = 0;
        while (true)
        {
            net.ReadExactly(header);
            status |= header[1];
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            net.ReadExactly(part);
            body.Write(part);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], status, body.ToArray());
            }
        }
    }

    // Replies go out in packets of at most 4096 bytes, which every packet size allows.
    void Send(byte[] data)
    {
        var packets = new MemoryStream();
        int offset = 0;
        do
        {
            int n = Math.Min(4096 - 8, data.Length - offset);
            bool last = offset + n == data.Length;
            packets.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, ++packetNumber, 0 });
            packets.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        net.Write(packets.ToArray()); // in one write: no wait for the client's delayed ACK
    }

    static void PreLogin(TdsWriter w)
    {
        // VERSION, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS = off
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.B(i);
            w.B(offset >> 8);
            w.B(offset);
            w.B(0);
            w.B(options[i].Length);
            offset += options[i].Length;
        }
        w.B(0xFF);
        foreach (var option in options)
        {
            w.Bytes(option);
        }
    }

    static void Login(byte[] d, TdsWriter w)
    {
        int packetSize = BitConverter.ToInt32(d, 8);
        // The database named at login is echoed back unchecked, and TDS 7.4 is answered whatever
        // version the client asks for; SQL Server refuses a login to a database it lacks.
        string database = Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, 68), 2 * BitConverter.ToUInt16(d, 70));
        w.EnvChange(1, database.Length > 0 ? database : "master", "master");
        w.EnvChange(7, Collation, new byte[0]);
        w.EnvChange(2, "us_english", "");
        w.Token(0xAD, t =>
        {
            t.B(1); // SQL_TSQL
            t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            t.BVarChar("Microsoft SQL Server");
            t.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        });
        w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.Done(0xFD, 0, 0, 0);
    }

    void Rpc(byte[] d, TdsWriter w)
    {
        try
        {
            var r = new TdsReader(d, BitConverter.ToInt32(d, 0)); // after ALL_HEADERS
            int nameLength = r.U16();
            // Only sp_executesql, by name or by procedure id 10, runs here. Any other procedure,
            // system ones included, gives error 2812, where SQL Server runs the procedures it has.
            string procedure = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Chars(nameLength);
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
            }
            r.U16(); // option flags
            var values = new List<object>();
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.More)
            {
                string name = r.Chars(r.B());
                // The parameter status is read past, so an OUTPUT parameter gets no value back: no
                // RETURNVALUE token is written, unlike SQL Server.
                r.B(); // status
                object value = r.Value();
                values.Add(value);
                if (values.Count > 2)
                {
                    parameters[name] = value; // after @stmt and @params
                }
            }
            Run((string)values[0], parameters, w, true);
        }
        catch (SqlError e)
        {
            w.Error(e.Number, e.Message);
            w.Done(0xFE, 0x02, 0, 0);
        }
    }

    void TransactionRequest(byte[] d, TdsWriter w)
    {
        int request = BitConverter.ToUInt16(d, BitConverter.ToInt32(d, 0));
        // Only begin, commit and rollback are served. A save point or any other request gives
        // error 50000, and the isolation level and name sent with a begin are ignored, where SQL
        // Server applies them.
        string sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
        var error = sql == null ? new SqlError(50000, "transaction request " + request + " is not supported")
            : raw.sqlite3_exec(db, sql) != 0 ? Failure() : null;
        if (error != null)
        {
            w.Error(error.Number, error.Message);
            w.Done(0xFD, 0x02, 0, 0);
            return;
        }
        var descriptor = BitConverter.GetBytes(request == 5 ? ++transaction : transaction);
        if (request == 5)
        {
            w.EnvChange(8, descriptor, new byte[0]);
        }
        else
        {
            w.EnvChange(request == 7 ? 9 : 10, new byte[0], descriptor);
        }
        w.Done(0xFD, 0, 0, 0);
    }

    // Runs a batch: one result set, or one row count, for each statement.
    void Run(string sql, Dictionary<string, object> parameters, TdsWriter w, bool rpc)
    {
        try
        {
            var statements = Dialect.Translate(sql);
            for (int i = 0; i < statements.Count; i++)
            {
                Execute(statements[i], parameters, w, rpc ? 0xFF : 0xFD, rpc || i < statements.Count - 1 ? 0x01 : 0);
            }
            if (rpc)
            {
                w.B(0x79); // return status 0
                w.I32(0);
                w.Done(0xFE, 0, 0, 0);
            }
            else if (statements.Count == 0)
            {
                w.Done(0xFD, 0, 0, 0);
            }
        }
        catch (Exception e)
        {
            w.Error(e is SqlError error ? error.Number : 50000, e.Message);
            w.Done(rpc ? 0xFE : 0xFD, 0x02, 0, 0);
        }
    }

    void Execute(string sql, Dictionary<string, object> parameters, TdsWriter w, int doneToken, int more)
    {
        if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt statement) != 0)
        {
            throw Failure();
        }
        using (statement)
        {
            for (int i = 1; i <= raw.sqlite3_bind_parameter_count(statement); i++)
            {
                string name = raw.sqlite3_bind_parameter_name(statement, i).utf8_to_string();
                if (parameters == null || !parameters.TryGetValue(name, out object value))
                {
                    throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
                }
                Bind(statement, i, value);
            }
            int count = raw.sqlite3_column_count(statement);
            var rows = new List<object[]>();
            int rc;
            while ((rc = raw.sqlite3_step(statement)) == raw.SQLITE_ROW)
            {
                var row = new object[count];
                for (int i = 0; i < count; i++)
                {
                    row[i] = raw.sqlite3_column_type(statement, i) switch
                    {
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(statement, i),
                        raw.SQLITE_FLOAT => raw.sqlite3_column_double(statement, i),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(statement, i).utf8_to_string(),
                        raw.SQLITE_BLOB => raw.sqlite3_column_blob(statement, i).ToArray(),
                        _ => null,
                    };
                }
                rows.Add(row);
            }
            if (rc != raw.SQLITE_DONE)
            {
                throw Failure();
            }
            if (count == 0)
            {
                var verb = Regex.Match(sql, @"^\s*(INSERT|DELETE|UPDATE)\b", RegexOptions.IgnoreCase).Value.Trim().ToUpperInvariant();
                int command = verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0;
                w.Done(doneToken, more | (command != 0 ? 0x10 : 0), command, command != 0 ? raw.sqlite3_changes(db) : 0);
                return;
            }
            var columns = new Column[count];
            for (int i = 0; i < count; i++)
            {
                var c = Column.FromDeclared(raw.sqlite3_column_decltype(statement, i).utf8_to_string()) ?? Column.FromValues(rows, i);
                c.Name = raw.sqlite3_column_name(statement, i).utf8_to_string();
                foreach (var row in rows)
                {
                    // a value longer than the declared size still goes out whole
                    c.Plp |= c.Type == 0xE7 && row[i] is string s && s.Length > 4000 || c.Type == 0xA5 && row[i] is byte[] b && b.Length > 8000;
                }
                columns[i] = c;
            }
            w.B(0x81); // COLMETADATA
            w.U16(count);
            foreach (var c in columns)
            {
                c.WriteInfo(w);
            }
            foreach (var row in rows)
            {
                w.B(0xD1); // ROW
                for (int i = 0; i < count; i++)
                {
                    columns[i].WriteValue(w, row[i]);
                }
            }
            w.Done(doneToken, more | 0x10, 0xC1, rows.Count);
        }
    }

    static void Bind(sqlite3_stmt statement, int i, object value)
    {
        switch (value)
        {
            case null: raw.sqlite3_bind_null(statement, i); break;
            case string s: raw.sqlite3_bind_text(statement, i, s); break;
            case byte[] b: raw.sqlite3_bind_blob(statement, i, b); break;
            case double d: raw.sqlite3_bind_double(statement, i, d); break;
            case float f: raw.sqlite3_bind_double(statement, i, f); break;
            case DateTime t: raw.sqlite3_bind_text(statement, i, t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); break;
            case decimal m:
                // a whole number (an id) stays exact as INTEGER; others go as REAL
                if (m == decimal.Truncate(m) && Math.Abs(m) <= long.MaxValue)
                {
                    raw.sqlite3_bind_int64(statement, i, (long)m);
                }
                else
                {
                    // Digits beyond a double's precision are lost here, where SQL Server keeps a
                    // decimal parameter exact.
                    raw.sqlite3_bind_double(statement, i, (double)m);
                }
                break;
            default: raw.sqlite3_bind_int64(statement, i, Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
        }
    }

    // SQLite's message, with the number SQL Server gives the same fault.
    SqlError Failure()
    {
        string m = raw.sqlite3_errmsg(db).utf8_to_string();
        // Only these messages get SQL Server's number. Any other fault, such as NULL in a NOT NULL
        // column (515 in SQL Server) or a duplicate primary key (2627), gives 50000 here.
        int number = m.StartsWith("no such column") ? 207 : m.StartsWith("no such table") ? 208
            : m.StartsWith("ambiguous column") ? 209 : m.Contains("syntax error") ? 102
            : m.StartsWith("CHECK constraint failed: length") ? 8152 : 50000;
        return new SqlError(number, m);
    }
}
