// Stand-in for SQL Server, for the RenneMex tests and example: speaks enough TDS 7.4 (MS-TDS) for
// System.Data.SqlClient and runs the statements on SQLite (Mono.Data.Sqlite), unchanged but for
// "(max)" dropped and CURRENT_TIMESTAMP in local time. One in-memory database, made at start
// from the schema file, is shared by all connections, and requests run one at a time. So a
// transaction is that one database's: while it is open, other connections' statements belong to
// it too. A connection that goes away, or is reset from the pool, with one open has it rolled back.
// Usage: mono SqlServer.exe [port (1433)] [schema.sql (the repository's src/DataSetDocuments.sql)]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;
using Params = System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>>;

/// <summary>
/// Reads each TDS message from a client on its own thread, runs it against the one shared SQLite
/// database under the Gate lock, and writes the reply tokens into a buffer that is new for each
/// message, which Send then cuts into packets. Done records where the last DONE token starts, so
/// that Send can clear its DONE_MORE bit. A connection's own state, its packet size and whether it
/// opened a transaction, lives in its Program instance.
/// </summary>
internal sealed class Program
{
    static readonly object Gate = new object();
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }, None = new byte[0];
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static SqliteConnection db;
    static long ids;

    Stream net;
    readonly byte[] tranId = BitConverter.GetBytes(Interlocked.Increment(ref ids));
    int packetSize = 4096, lastDone;
    bool inTran;
    MemoryStream ms;
    BinaryWriter w;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string schema = args.Length > 1 ? args[1]
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/DataSetDocuments.sql");
        db = new SqliteConnection("Data Source=:memory:");
        db.Open();
        foreach (string s in Split(File.ReadAllText(schema)))
            Exec(s);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient c = listener.AcceptTcpClient();
            new Thread(() => new Program { net = c.GetStream() }.Serve(c)) { IsBackground = true }.Start();
        }
    }

    static void Exec(string sql)
    {
        using (var cmd = new SqliteCommand(sql, db))
            cmd.ExecuteNonQuery();
    }

    static bool Is(string s, string pattern)
    {
        return Regex.IsMatch(s, pattern, RegexOptions.IgnoreCase);
    }

    // The statements of a batch: split on ';' outside '...' and "--" comments, "(max)" dropped,
    // CURRENT_TIMESTAMP in local time to the millisecond as SQL Server gives it (SQLite's is UTC).
    static List<string> Split(string sql)
    {
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase) + ";";
        sql = Regex.Replace(sql, @"\bCURRENT_TIMESTAMP\b", "(strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'))", RegexOptions.IgnoreCase);
        var list = new List<string>();
        for (int i = 0, start = 0, end; i < sql.Length; i = end + 1)
        {
            end = sql[i] == '\'' ? sql.IndexOf('\'', i + 1) : sql[i] == '-' && sql[i + 1] == '-' ? sql.IndexOf('\n', i) : i;
            end = end < 0 ? sql.Length - 2 : end;
            if (sql[i] != ';')
                continue;
            string s = sql.Substring(start, i - start);
            if (Regex.Replace(s, @"--.*", "").Trim().Length > 0)
                list.Add(s);
            start = i + 1;
        }
        return list;
    }

    void Serve(TcpClient client)
    {
        try
        {
            while (true)
            {
                var msg = new MemoryStream();
                byte[] head;
                int status = 0;
                do
                {
                    head = Read(8);
                    status |= head[1];
                    byte[] body = Read((head[2] << 8 | head[3]) - 8);
                    msg.Write(body, 0, body.Length);
                }
                while ((head[1] & 1) == 0); // until end of message
                if ((status & 0x08) != 0)
                    EndTran(); // RESETCONNECTION: a pooled connection is used anew
                Handle(head[0], msg.ToArray());
            }
        }
        catch (Exception e)
        {
            if (!(e is IOException))
                Console.Error.WriteLine(e);
        }
        finally
        {
            EndTran();
            client.Close();
        }
    }

    byte[] Read(int count)
    {
        var b = new byte[count];
        for (int o = 0, n; o < count; o += n)
            if ((n = net.Read(b, o, count - o)) <= 0)
                throw new EndOfStreamException(); // the client has gone
        return b;
    }

    void EndTran()
    {
        lock (Gate)
        {
            if (inTran)
                Rollback();
            inTran = false;
        }
    }

    static void Rollback()
    {
        try
        {
            Exec("ROLLBACK");
        }
        catch (SqliteException)
        {
            // none was open
        }
    }

    void Handle(byte type, byte[] msg)
    {
        ms = new MemoryStream();
        w = new BinaryWriter(ms);
        lastDone = -1;
        var r = new BinaryReader(new MemoryStream(msg));
        try
        {
            if (type == 0x12) // PRELOGIN: VERSION 15.0.2000, ENCRYPTION = NOT_SUP
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
            else if (type == 0x10)
                Login(msg);
            else if (type == 0x06) // attention
                Done(0x20, 0, 0);
            else
            {
                r.BaseStream.Position = r.ReadInt32(); // past ALL_HEADERS, whose length counts itself
                if (type == 1) // SQL batch
                    Run(Encoding.Unicode.GetString(r.ReadBytes(msg.Length)), new Params());
                else if (type == 3)
                    Rpc(r);
                else if (type == 14)
                    Transaction(r.ReadUInt16());
                else
                    throw new NotSupportedException("TDS packet type " + type + " is not supported");
            }
        }
        catch (Exception e)
        {
            ms.SetLength(0);
            Error(e);
            Done(0x02, 0, 0);
        }
        Send();
    }

    void Login(byte[] m)
    {
        // The login's user name and password are never read, so any credentials connect, whereas
        // SQL Server refuses a login that fails.
        packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(m, 8)));
        int off = BitConverter.ToUInt16(m, 68), len = BitConverter.ToUInt16(m, 70);
        // The database named at login is only echoed back and never checked, while SQL Server
        // fails the login when it cannot open that database.
        Env(1, U(len > 0 ? Encoding.Unicode.GetString(m, off, len * 2) : "master"), U("master"), 2);
        Env(7, Collation, None, 1);
        Env(4, U(packetSize.ToString(Inv)), U("4096"), 2);
        string prog = "SqlServer stand-in";
        w.Write((byte)0xAD); // LOGINACK: interface, TDS 7.4, program name, version 15.0.2000
        w.Write((ushort)(10 + prog.Length * 2));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        BVarChar(prog);
        w.Write(new byte[] { 15, 0, 7, 0xD0 });
        Done(0, 0, 0);
    }

    void Rpc(BinaryReader r)
    {
        int nameLen = r.ReadUInt16();
        string proc = nameLen == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLen * 2));
        if (proc != "#10" && !proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Only sp_executesql can be called, not " + proc);
        r.ReadUInt16(); // option flags
        var ps = new Params();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte(); // status flags
            ps.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
        }
        string sql = (string)ps[0].Value; // @stmt, @params (the declarations), then the values
        ps.RemoveRange(0, Math.Min(2, ps.Count));
        Run(sql, ps);
    }

    void Transaction(int request)
    {
        lock (Gate)
        {
            if (request == 5) // TM_BEGIN_XACT
            {
                Exec("BEGIN");
                inTran = true;
                Env(8, tranId, None, 1);
            }
            else if (request == 7 || request == 8) // TM_COMMIT_XACT, TM_ROLLBACK_XACT
            {
                if (request == 7)
                    Exec("COMMIT");
                else
                    Rollback();
                inTran = false;
                Env((byte)(request + 2), None, tranId, 1);
            }
            else if (request != 9) // TM_SAVE_XACT is let pass
                throw new NotSupportedException("Transaction request " + request + " is not supported");
        }
        Done(0, 0, 0);
    }

    void Run(string sql, Params ps)
    {
        lock (Gate)
        {
            foreach (string s in Split(sql))
            {
                try
                {
                    Statement(s, ps);
                }
                catch (Exception e)
                {
                    Error(e);
                    Done(0x02, 0, 0);
                    break;
                }
            }
        }
        if (lastDone < 0)
            Done(0, 0, 0);
    }

    void Statement(string s, Params ps)
    {
        if (Is(s, @"^\s*(SET|USE)\s"))
        {
            Done(0, 0, 0); // session options and database changes mean nothing to SQLite
            return;
        }
        // A BEGIN while a transaction is open reaches SQLite, which cannot open a transaction
        // inside another and fails, while SQL Server nests it and counts @@TRANCOUNT; any
        // transaction name is dropped.
        var tran = Regex.Match(s, @"^\s*(BEGIN|COMMIT|END|ROLLBACK)(\s+TRAN(SACTION)?(\s+\w+)?)?\s*$", RegexOptions.IgnoreCase);
        var cmd = new SqliteCommand(tran.Success ? tran.Groups[1].Value : s, db);
        foreach (var p in ps)
            cmd.Parameters.AddWithValue(p.Key, p.Value);
        var rows = new List<object[]>();
        using (cmd)
        using (var rd = cmd.ExecuteReader())
        {
            int n = rd.FieldCount;
            if (n == 0)
            {
                rd.Close();
                inTran = tran.Success ? Is(tran.Groups[1].Value, "BEGIN") : inTran;
                bool dml = Is(s, @"^\s*(INSERT|UPDATE|DELETE|REPLACE)\s");
                Done(dml ? 0x10 : 0, 0, dml ? rd.RecordsAffected : 0); // DONE_COUNT
                return;
            }
            while (rd.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++)
                    row[i] = rd.GetValue(i);
                rows.Add(row);
            }
            var kinds = new int[n];
            w.Write((byte)0x81); // COLMETADATA: user type, flags (nullable), TYPE_INFO, name
            w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                int k = kinds[i] = Kind(rd.GetDataTypeName(i), rows, i);
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0, (byte)(k >> 8) });
                if ((k & 0xFF) != 0xFF)
                    w.Write((byte)k);
                else
                    w.Write(k == 0xE7FF ? new byte[] { 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 } : new byte[] { 0xFF, 0xFF });
                string name = rd.GetName(i);
                BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < n; i++)
                    Value(kinds[i], row[i]);
            }
            Done(0x10, 0xC1, rows.Count);
        }
    }

    // A column's SQL Server type as TDS type << 8 | length (0xFF: max, values as PLP), from the
    // declared type, else from the values (integers that all fit are int).
    static int Kind(string decl, List<object[]> rows, int i)
    {
        string d = (decl ?? "").ToLowerInvariant();
        string[] names = { "uniqueidentifier", "tinyint", "smallint", "bigint", "int", "bit", "datetime", "float" };
        int[] kinds = { 0x2410, 0x2601, 0x2602, 0x2608, 0x2604, 0x6801, 0x6F08, 0x6D08 };
        // A declared decimal, numeric or money column matches none of these names, so it is typed
        // from its values below instead of being sent as its SQL Server type.
        int at = Array.FindIndex(names, x => d == x || d.StartsWith(x + "("));
        if (at >= 0)
            return kinds[at];
        if (Is(d, "char|text"))
            return 0xE7FF;
        if (Is(d, "binary|image|blob"))
            return 0xA5FF;
        object v = rows.Find(x => !(x[i] is DBNull))?[i];
        if (v is long)
            return rows.TrueForAll(x => !(x[i] is long) || (long)x[i] == (int)(long)x[i]) ? 0x2604 : 0x2608;
        return v is double ? 0x6D08 : v is byte[] ? 0xA5FF : 0xE7FF;
    }

    void Value(int kind, object v)
    {
        int len = kind & 0xFF;
        if (v is DBNull)
        {
            w.Write(len == 0xFF ? BitConverter.GetBytes(-1L) : new byte[1]);
            return;
        }
        byte[] b = kind == 0x2410 ? (v is Guid ? (Guid)v : v is byte[] ? new Guid((byte[])v) : new Guid(v.ToString())).ToByteArray()
            : kind == 0x6D08 ? BitConverter.GetBytes(Convert.ToDouble(v, Inv))
            : kind == 0x6F08 ? DateTimeBytes(v is DateTime ? (DateTime)v : DateTime.Parse(v.ToString(), Inv))
            : kind == 0xE7FF ? U(Convert.ToString(v, Inv))
            : kind == 0xA5FF ? v as byte[] ?? U(Convert.ToString(v, Inv))
            : BitConverter.GetBytes(Convert.ToInt64(v, Inv)); // INTN, BITN: the low bytes
        if (len != 0xFF)
        {
            w.Write((byte)len);
            w.Write(b, 0, len);
            return;
        }
        w.Write((long)b.Length); // PLP: total length, one chunk (if any), terminator
        if (b.Length > 0)
            w.Write(b.Length);
        w.Write(b);
        w.Write(0);
    }

    // DATETIME: days since 1900-01-01, then 1/300 s since midnight.
    static byte[] DateTimeBytes(DateTime t)
    {
        long ticks = (long)Math.Round((t - Epoch).Ticks * 3 / 100000.0), days = (long)Math.Floor(ticks / 25920000.0);
        return BitConverter.GetBytes(days & 0xFFFFFFFF | (ticks - days * 25920000) << 32);
    }

    // An RPC parameter: TYPE_INFO and value, read as the .NET value to bind.
    static object ReadValue(BinaryReader r)
    {
        byte t = r.ReadByte();
        byte[] b;
        int scale = 0, at = Array.IndexOf(new byte[] { 0x30, 0x34, 0x38, 0x7F, 0x32, 0x3D, 0x3E, 0x1F }, t);
        if (at >= 0) // fixed length: as the nullable type
        {
            b = r.ReadBytes(new[] { 1, 2, 4, 8, 1, 8, 8, 0 }[at]);
            t = new byte[] { 0x26, 0x26, 0x26, 0x26, 0x68, 0x6F, 0x6D, 0 }[at];
        }
        else if (t == 0xE7 || t == 0xA5) // NVARCHAR (with collation), VARBINARY
        {
            int max = r.ReadUInt16();
            r.ReadBytes(t == 0xE7 ? 5 : 0);
            b = max == 0xFFFF ? ReadPlp(r) : ReadLen(r, r.ReadUInt16(), 0xFFFF);
        }
        else
        {
            r.ReadByte(); // length
            if (t == 0x6A || t == 0x6C) // DECIMALN, NUMERICN: precision, scale
                scale = r.ReadBytes(2)[1];
            b = ReadLen(r, r.ReadByte(), 0);
        }
        if (b == null || t == 0)
            return DBNull.Value;
        switch (t)
        {
            case 0x24: return new Guid(b);
            case 0x26: return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0)
                    : b.Length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
            case 0x68: return b[0] != 0;
            case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
            case 0x6F: return Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds((int)(BitConverter.ToUInt32(b, 4) / 0.3 + 0.5));
            case 0x6A:
            case 0x6C:
                Array.Resize(ref b, 17);
                return new decimal(BitConverter.ToInt32(b, 1), BitConverter.ToInt32(b, 5), BitConverter.ToInt32(b, 9), b[0] == 0, (byte)scale);
            case 0xE7: return Encoding.Unicode.GetString(b);
            case 0xA5: return b;
        }
        throw new NotSupportedException("Parameter type 0x" + t.ToString("X2") + " is not supported");
    }

    static byte[] ReadLen(BinaryReader r, int len, int nullLen)
    {
        return len == nullLen ? null : r.ReadBytes(len);
    }

    // PLP: 8-byte total length (all ones: NULL), then chunks, each with a 4-byte length, until 0.
    static byte[] ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue)
            return null;
        var b = new MemoryStream();
        for (int n; (n = r.ReadInt32()) != 0;)
            b.Write(r.ReadBytes(n), 0, n);
        return b.ToArray();
    }

    static byte[] U(string s)
    {
        return Encoding.Unicode.GetBytes(s);
    }

    void BVarChar(string s)
    {
        w.Write((byte)s.Length);
        w.Write(U(s));
    }

    void Env(byte type, byte[] now, byte[] was, int unit)
    {
        w.Write((byte)0xE3); // ENVCHANGE
        w.Write((ushort)(3 + now.Length + was.Length));
        w.Write(new byte[] { type, (byte)(now.Length / unit) });
        w.Write(now);
        w.Write((byte)(was.Length / unit));
        w.Write(was);
    }

    // ERROR: number, state, class, message (SQLite's, without Mono's "SQLite error" line), server,
    // procedure, line.
    void Error(Exception e)
    {
        string msg = e.Message;
        if (e is SqliteException)
            msg = msg.Substring(msg.LastIndexOf('\n') + 1).Trim();
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + 2 * (msg.Length + 13)));
        // Every error goes out as number 50000, state 1, class 16, whatever its cause; SQL Server
        // gives each error its own number, so code that tests SqlException.Number for a particular
        // error does not see that number here.
        w.Write(new byte[] { 0x50, 0xC3, 0, 0, 1, 16 }); // 50000, 1, 16
        w.Write((ushort)msg.Length);
        w.Write(U(msg));
        BVarChar("SqlServerStub");
        BVarChar("");
        w.Write(1);
    }

    // DONE: status (DONE_MORE, taken off the last one in Send), current command, row count.
    void Done(int status, int command, long count)
    {
        lastDone = (int)ms.Position;
        w.Write((byte)0xFD);
        w.Write((ushort)(status | 1));
        w.Write((ushort)command);
        w.Write(count);
    }

    // The response as packets of type 4 (tabular result), none longer than the packet size.
    void Send()
    {
        byte[] data = ms.ToArray();
        if (lastDone >= 0)
            data[lastDone + 1] &= 0xFE;
        for (int off = 0, id = 1, max = packetSize - 8; ; off += max)
        {
            int n = Math.Min(max, data.Length - off);
            bool last = off + n >= data.Length;
            net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 }, 0, 8);
            net.Write(data, off, n);
            if (last)
                return;
        }
    }
}
