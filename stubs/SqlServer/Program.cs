// Stand-in for SQL Server: speaks enough TDS 7.4 for System.Data.SqlClient and hands the SQL to SQLite.
// Not SQL Server and no T-SQL: the SQL that it is sent, and the bodies of its procedures, are SQLite SQL.
//
// Usage: SqlServer <folder> [port]      listens on 127.0.0.1, port 1433 unless given.
//
// Catalogs: each sub-folder of <folder> is a catalog (Initial Catalog, case-insensitive), an in-memory
// SQLite database kept while the program runs. Its _schema.sql, if there is one, is run when the
// catalog is first opened; each other <name>.sql in it is the stored procedure <name> (a schema and
// brackets in the called name are dropped). Any user and password log in; a catalog with no folder
// fails the login with error 4060. No encryption, no MARS, no transactions.
//
// Running: a SQL batch, the statement of sp_executesql and a procedure's body run statement by
// statement, with the call's parameters bound by name (@Name). Each statement that returns columns
// is sent as a result set, except a row whose columns all start with '@', which is read instead:
//   SELECT 0 AS [@NmbError], 'ok' AS [@MsgError]     sets the output parameters of those names;
//   SELECT 7 AS [@RETURN]                            sets the return status of the call;
//   SELECT 1205 AS [@ERROR], 'text' AS [@MESSAGE]    fails the call with error 1205 (class 16) and
//                                                    that message; no statement after it runs.
// Such a statement that returns no row does nothing. An output parameter left unset comes back with
// the value it was sent with; a value for a parameter that the call did not send is dropped.
// A SQLite error fails the call: error 547 for a foreign key, 2627 for a unique or primary key, 50000
// for any other, with SQLite's message. An unknown procedure is error 2812.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
listener.Start();
Console.WriteLine($"SqlServer stand-in on {listener.LocalEndpoint}, catalogs in {Path.GetFullPath(args[0])}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, args[0]).Run()) { IsBackground = true }.Start();
}

/// <summary>A TDS type: token, maximum length, and precision and scale for decimals.</summary>
record Ti(byte Type, int Len, byte Prec = 0, byte Scale = 0)
{
    public bool Plp => Len == 0xFFFF && Type is 0xE7 or 0xA7 or 0xA5;
    public bool UShortLen => Type is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD;
    public bool Chars => Type is 0xE7 or 0xEF or 0xA7 or 0xAF;
    public bool Unicode => Type is 0xE7 or 0xEF;
}

/// <summary>A parameter of an RPC call.</summary>
record Param(string Name, byte Status, Ti Type, object Value);

/// <summary>An error to send as an ERROR token.</summary>
class SqlError(int number, string message) : Exception(message)
{
    public int Number => number;
}

/// <summary>Reads the payload of a client message.</summary>
class Reader(byte[] data, int pos)
{
    public int Pos = pos;
    public bool More => Pos < data.Length;
    public byte Peek => data[Pos];
    public byte U8() => data[Pos++];
    public ushort U16() { var v = BitConverter.ToUInt16(data, Pos); Pos += 2; return v; }
    public int I32() { var v = BitConverter.ToInt32(data, Pos); Pos += 4; return v; }
    public long I64() { var v = BitConverter.ToInt64(data, Pos); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = data[Pos..(Pos + n)]; Pos += n; return v; }
    public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    public Ti TypeInfo()
    {
        var t = U8();
        switch (t)
        {
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F: return new Ti(t, U8());
            case 0x6A: case 0x6C: return new Ti(t, U8(), U8(), U8());
        }
        var ti = new Ti(t, U16());
        if (!ti.UShortLen) throw new SqlError(50000, $"Type 0x{t:X2} is not supported by the stand-in.");
        if (ti.Chars) Pos += 5; // collation
        return ti;
    }

    public object Value(Ti t)
    {
        if (t.UShortLen)
        {
            byte[] b;
            if (t.Plp)
            {
                if (I64() == -1) return null;
                var ms = new MemoryStream();
                for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
                b = ms.ToArray();
            }
            else
            {
                int n = U16();
                if (n == 0xFFFF) return null;
                b = Bytes(n);
            }
            return !t.Chars ? b : t.Unicode ? Encoding.Unicode.GetString(b) : Session.Ansi.GetString(b);
        }
        int len = U8();
        if (len == 0) return null;
        switch (t.Type)
        {
            case 0x26: return len switch { 1 => U8(), 2 => (short)U16(), 4 => I32(), _ => I64() };
            case 0x68: return U8() != 0;
            case 0x6D: return len == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8));
            case 0x24: return new Guid(Bytes(16));
            case 0x6F:
                if (len == 4) return Session.Epoch.AddDays(U16()).AddMinutes(U16());
                return Session.Epoch.AddDays(I32()).AddMilliseconds(Math.Round((uint)I32() * 10 / 3.0));
            case 0x6A: case 0x6C:
                bool negative = U8() == 0;
                var m = new BigInteger(Bytes(len - 1), isUnsigned: true);
                var d = (decimal)m / (decimal)BigInteger.Pow(10, t.Scale);
                return negative ? -d : d;
        }
        throw new SqlError(50000, $"Type 0x{t.Type:X2} is not supported by the stand-in.");
    }
}

/// <summary>Writes the tokens of a reply.</summary>
class Writer : BinaryWriter
{
    public Writer() : base(new MemoryStream()) { }
    public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();
    public void BVar(string s) { Write((byte)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
    public void UsVar(string s) { Write((ushort)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
    public void Done(byte token, ushort status, long count) { Write(token); Write(status); Write((ushort)0xC1); Write(count); }

    public void Error(int number, string message)
    {
        var w = new Writer();
        w.Write(number); w.Write((byte)1); w.Write((byte)16); w.UsVar(message); w.BVar("SqlServer"); w.BVar(""); w.Write(1);
        Write((byte)0xAA); Write((ushort)w.BaseStream.Length); Write(w.ToArray());
    }

    public void TypeInfo(Ti t)
    {
        Write(t.Type);
        if (t.UShortLen) Write((ushort)t.Len); else Write((byte)t.Len);
        if (t.Type is 0x6A or 0x6C) { Write(t.Prec); Write(t.Scale); }
        if (t.Chars) Write(Session.Collation);
    }

    public void Value(Ti t, object v)
    {
        if (v is null or DBNull)
        {
            if (t.Plp) Write(-1L); else if (t.UShortLen) Write((ushort)0xFFFF); else Write((byte)0);
            return;
        }
        var c = CultureInfo.InvariantCulture;
        if (t.UShortLen)
        {
            var b = !t.Chars ? (byte[])v : (t.Unicode ? Encoding.Unicode : Session.Ansi).GetBytes(Convert.ToString(v, c));
            if (!t.Plp) { Write((ushort)b.Length); Write(b); return; }
            Write((long)b.Length);
            if (b.Length > 0) { Write(b.Length); Write(b); }
            Write(0);
            return;
        }
        switch (t.Type)
        {
            case 0x26:
                Write((byte)t.Len);
                Write(BitConverter.GetBytes(Convert.ToInt64(v, c)), 0, t.Len);
                break;
            case 0x68: Write((byte)1); Write(Convert.ToBoolean(v, c)); break;
            case 0x6D:
                Write((byte)t.Len);
                if (t.Len == 4) Write(Convert.ToSingle(v, c)); else Write(Convert.ToDouble(v, c));
                break;
            case 0x24:
                Write((byte)16);
                Write((v is byte[] g ? new Guid(g) : v is Guid ? (Guid)v : Guid.Parse(v.ToString())).ToByteArray());
                break;
            case 0x6F:
                var d = v is string s ? DateTime.Parse(s, c) : Convert.ToDateTime(v, c);
                Write((byte)8); Write((d.Date - Session.Epoch).Days); Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            case 0x6A: case 0x6C:
                var m = Math.Round(Convert.ToDecimal(v, c), t.Scale);
                var bits = new BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, t.Scale)).ToByteArray();
                Write((byte)17); Write((byte)(m < 0 ? 0 : 1)); Write(bits.Concat(new byte[16]).Take(16).ToArray());
                break;
            default: throw new SqlError(50000, $"Type 0x{t.Type:X2} is not supported by the stand-in.");
        }
    }
}

/// <summary>One client connection: its packets, its catalog, and the calls it makes.</summary>
class Session(TcpClient client, string root)
{
    public static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    /// <summary>SQL_Latin1_General_CP1_CI_AS, whose single-byte code page is 1252.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public static Encoding Ansi => Encoding.GetEncoding(1252);
    static readonly Dictionary<string, SqliteConnection> databases = new();

    readonly Stream stream = client.GetStream();
    int packetSize = 4096;
    byte packetId;
    string catalog, folder;
    SqliteConnection db;

    public void Run()
    {
        try
        {
            for (var (type, data) = Receive(); data != null; (type, data) = Receive())
            {
                var w = new Writer();
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: Login(data, w); break;
                    case 0x01: Execute(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), new List<Param>(), false, w); break;
                    case 0x03: Rpc(data, w); break;
                    case 0x06: w.Done(0xFD, 0x20, 0); break; // attention: the call has already ended
                    default: w.Error(50000, $"Message type {type} is not supported by the stand-in."); w.Done(0xFD, 2, 0); break;
                }
                Send(w.ToArray());
            }
        }
        catch (Exception e) when (e is not IOException) { Console.WriteLine(e); }
        catch (IOException) { }
        finally { client.Dispose(); }
    }

    /// <summary>Reads one message, packet by packet up to the end-of-message status; null at the end of the stream.</summary>
    (byte, byte[]) Receive()
    {
        var ms = new MemoryStream();
        byte type = 0;
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8) return (0, null);
            type = header[0];
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(body);
            ms.Write(body);
        } while ((header[1] & 1) == 0);
        return (type, ms.ToArray());
    }

    /// <summary>Sends a reply (message type 4), split into packets of the agreed size.</summary>
    void Send(byte[] data)
    {
        int at = 0, room = packetSize - 8;
        do
        {
            int n = Math.Min(room, data.Length - at);
            var header = new byte[] { 4, (byte)(at + n == data.Length ? 1 : 0), 0, 0, 0, 0, ++packetId, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(n + 8));
            stream.Write(header);
            stream.Write(data, at, n);
            at += n;
        } while (at < data.Length);
    }

    /// <summary>PRELOGIN reply: version 15.0.2000, encryption not supported, no instance, no MARS.</summary>
    static void PreLogin(Writer w)
    {
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0, 1, 2, 4 };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Write(tokens[i]);
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)offset));
            w.Write(BinaryPrimitives.ReverseEndianness((ushort)options[i].Length));
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var o in options) w.Write(o);
    }

    /// <summary>LOGIN7: opens the catalog and answers with its ENVCHANGEs and LOGINACK at the client's TDS version.</summary>
    void Login(byte[] data, Writer w)
    {
        uint version = BitConverter.ToUInt32(data, 4);
        int size = BitConverter.ToInt32(data, 8);
        catalog = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        folder = Directory.Exists(root) ? Directory.GetDirectories(root).FirstOrDefault(d => Path.GetFileName(d).Equals(catalog, StringComparison.OrdinalIgnoreCase)) : null;
        Console.WriteLine($"login: TDS 0x{version:X8}, packet size {size}, catalog '{catalog}'");
        if (folder == null)
        {
            w.Error(4060, $"Cannot open database \"{catalog}\" requested by the login. The login failed.");
            w.Done(0xFD, 2, 0);
            return;
        }
        lock (databases)
        {
            if (!databases.TryGetValue(folder, out db))
            {
                db = new SqliteConnection("Data Source=:memory:;Foreign Keys=True");
                db.Open();
                var schema = Path.Combine(folder, "_schema.sql");
                if (File.Exists(schema))
                {
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = File.ReadAllText(schema);
                    cmd.ExecuteNonQuery();
                }
                databases[folder] = db;
            }
        }
        EnvChange(w, 1, catalog, "master");
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
        if (size > 0)
        {
            EnvChange(w, 4, size.ToString(), packetSize.ToString());
            packetSize = size;
        }
        var ack = new Writer();
        ack.Write((byte)1); ack.Write(BinaryPrimitives.ReverseEndianness(version)); ack.BVar("Microsoft SQL Server"); ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        w.Write((byte)0xAD); w.Write((ushort)ack.BaseStream.Length); w.Write(ack.ToArray());
        w.Done(0xFD, 0, 0);
    }

    static void EnvChange(Writer w, byte type, string value, string old)
    {
        w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (value.Length + old.Length))); w.Write(type); w.BVar(value); w.BVar(old);
    }

    /// <summary>RPC: a named procedure from the catalog's folder, or sp_executesql (procedure id 10).</summary>
    void Rpc(byte[] data, Writer w)
    {
        var r = new Reader(data, BitConverter.ToInt32(data, 0));
        int n = r.U16();
        string name = n == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Str(n);
        r.U16(); // option flags
        var ps = new List<Param>();
        try
        {
            while (r.More && r.Peek != 0x80 && r.Peek != 0xFF) // a batch flag starts a further call, which is not run
            {
                var pname = r.Str(r.U8());
                var status = r.U8();
                var t = r.TypeInfo();
                ps.Add(new Param(pname, status, t, r.Value(t)));
            }
        }
        catch (SqlError e)
        {
            w.Error(e.Number, e.Message); w.Done(0xFE, 2, 0);
            return;
        }
        name = name.Split('.').Last().Trim('[', ']');
        Console.WriteLine($"{catalog}: {name} {string.Join(", ", ps.Select(p => $"{p.Name}={p.Value}"))}");
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Execute((string)ps[0].Value, ps, true, w, 2);
            return;
        }
        var file = name.StartsWith('_') ? null : Directory.GetFiles(folder, "*.sql").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (file == null)
        {
            w.Error(2812, $"Could not find stored procedure '{name}'.");
            w.Done(0xFE, 2, 0);
            return;
        }
        Execute(File.ReadAllText(file), ps, true, w);
    }

    /// <summary>
    /// Runs the SQL statement by statement (see the top of this file) and writes its result sets; a
    /// call (rpc) ends with its return status, its output parameters and DONEPROC.
    /// </summary>
    void Execute(string sql, List<Param> ps, bool rpc, Writer w, int skip = 0)
    {
        int? status = null;
        var outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        bool failed = false;
        lock (db)
        {
            try
            {
                foreach (var statement in Split(sql))
                {
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = statement;
                    foreach (var p in ps.Skip(skip))
                        cmd.Parameters.AddWithValue(p.Name, p.Value is decimal d ? (double)d : p.Value ?? DBNull.Value);
                    using var reader = cmd.ExecuteReader();
                    if (reader.FieldCount == 0) continue;
                    var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[names.Length];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    if (!names.All(c => c.StartsWith('@')))
                    {
                        var set = new Writer(); // whole, so that a value that fails to convert sends only the error
                        Result(set, names, declared, rows);
                        w.Write(set.ToArray());
                        w.Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, rows.Count);
                        continue;
                    }
                    if (rows.Count == 0) continue;
                    var values = names.Zip(rows[0]).ToDictionary(x => x.First, x => x.Second is DBNull ? null : x.Second, StringComparer.OrdinalIgnoreCase);
                    if (values.TryGetValue("@ERROR", out var number))
                        throw new SqlError(Convert.ToInt32(number), Convert.ToString(values.GetValueOrDefault("@MESSAGE"), CultureInfo.InvariantCulture) ?? "");
                    foreach (var (key, value) in values)
                    {
                        if (key.Equals("@RETURN", StringComparison.OrdinalIgnoreCase)) status = Convert.ToInt32(value);
                        else outputs[key] = value;
                    }
                }
                if (rpc) w.Write(Outputs(ps, status, outputs));
            }
            catch (Exception e)
            {
                var number = e is SqlError s ? s.Number : e is SqliteException q ? q.SqliteExtendedErrorCode switch { 787 => 547, 1555 or 2067 => 2627, _ => 50000 } : 50000;
                Console.WriteLine($"error {number}: {e.Message}");
                w.Error(number, e.Message);
                failed = true;
            }
        }
        w.Done(rpc ? (byte)0xFE : (byte)0xFD, (ushort)(failed ? 2 : 0), 0);
    }

    /// <summary>RETURNSTATUS, then a RETURNVALUE for each output parameter, in the parameter's own type.</summary>
    static byte[] Outputs(List<Param> ps, int? status, Dictionary<string, object> outputs)
    {
        var w = new Writer();
        w.Write((byte)0x79); w.Write(status ?? 0);
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i];
            if ((p.Status & 1) == 0) continue;
            w.Write((byte)0xAC); w.Write((ushort)i); w.BVar(p.Name); w.Write((byte)1); w.Write(0); w.Write((ushort)1);
            w.TypeInfo(p.Type);
            w.Value(p.Type, outputs.TryGetValue(p.Name, out var v) ? v : p.Value);
        }
        return w.ToArray();
    }

    /// <summary>Splits SQL into statements at the semicolons that end a complete statement.</summary>
    static IEnumerable<string> Split(string sql)
    {
        int start = 0;
        for (int i = sql.IndexOf(';'); i >= 0; i = sql.IndexOf(';', i + 1))
        {
            if (SQLitePCL.raw.sqlite3_complete(sql[start..(i + 1)]) == 0) continue;
            yield return sql[start..(i + 1)];
            start = i + 1;
        }
        if (!string.IsNullOrWhiteSpace(sql[start..])) yield return sql[start..];
    }

    /// <summary>COLMETADATA and ROWs of one result set, each column typed from its declared SQLite type and values.</summary>
    static void Result(Writer w, string[] names, string[] declared, List<object[]> rows)
    {
        var types = new Ti[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
            var decl = (declared[i] ?? "").ToUpperInvariant();
            var first = values.FirstOrDefault();
            types[i] =
                decl.Contains("UNIQUEIDENTIFIER") ? new Ti(0x24, 16) :
                decl.Contains("DATE") ? new Ti(0x6F, 8) :
                decl.Contains("BIT") || decl.Contains("BOOL") ? new Ti(0x68, 1) :
                decl.Contains("DEC") || decl.Contains("NUMERIC") || decl.Contains("MONEY") ? new Ti(0x6C, 17, 38, (byte)values.Select(v => (int)Convert.ToDecimal(v, CultureInfo.InvariantCulture).Scale).DefaultIfEmpty(0).Max()) :
                decl.Contains("REAL") || decl.Contains("FLOA") || decl.Contains("DOUB") || first is double ? new Ti(0x6D, 8) :
                decl.Contains("INT") || first is long ? new Ti(0x26, !decl.Contains("BIGINT") && values.All(v => Convert.ToInt64(v) is >= int.MinValue and <= int.MaxValue) ? 4 : 8) :
                first is byte[] ? new Ti(0xA5, 0xFFFF) :
                new Ti(0xE7, values.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? 0xFFFF : 8000);
        }
        w.Write((byte)0x81); w.Write((ushort)names.Length);
        for (int i = 0; i < names.Length; i++)
        {
            w.Write(0); w.Write((ushort)1); w.TypeInfo(types[i]); w.BVar(names[i]);
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++) w.Value(types[i], row[i]);
        }
    }
}
