// SQL Server stand-in, for the tests and the example: SQL Server can't be had here. It speaks the
// part of TDS that Mono's SqlClient sends for MilaLia.Core.SQL (PRELOGIN without encryption,
// LOGIN7 with a SQL login, SQL batches and RPC sp_executesql) and hands the SQL on to SQLite
// through Microsoft.Data.Sqlite, which does the real work: one file per database name.
// Start: dotnet run --project stubs/SqlServerStandIn -- [port] [data folder]
// (or STANDIN_PORT and STANDIN_DATA; defaults 1433 and ./standin-data). Listens on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "1433");
var data = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("STANDIN_DATA") ?? "standin-data";
Directory.CreateDirectory(data);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, data in {Path.GetFullPath(data)}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client.GetStream(), data).Run()) { IsBackground = true }.Start();
}

class Session(NetworkStream stream, string dataFolder)
{
    static readonly Encoding Ucs2 = Encoding.Unicode;
    // SQL_Latin1_General_CP1_CI_AS: the client sends varchar in its code page, 1252.
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Encoding Ansi = Encoding.GetEncoding(1252);

    static readonly Regex Wrapper = new(@"^\s*begin tran\b(.*)\bcommit tran\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly (Regex, string)[] Translations =
    {
        (new(@"\bset\s+xact_abort\s+(on|off)\b;?", RegexOptions.IgnoreCase), ""),
        (new(@"\bsysobjects\b", RegexOptions.IgnoreCase), "(select name, 'U' as type from sqlite_master where type = 'table')"),
        // SQLite needs a ';' between I's insert and its scope_identity() select, where T-SQL needs none.
        (new(@"\r\n(?=select cast\(scope_identity\(\))", RegexOptions.IgnoreCase), ";\r\n"),
        (new(@"\bscope_identity\(\)", RegexOptions.IgnoreCase), "nullif(last_insert_rowid(), 0)"),
        (new(@"\bint\s+identity\b(\s*\(\s*\d+\s*,\s*\d+\s*\))?(\s+primary\s+key)?", RegexOptions.IgnoreCase), "integer primary key autoincrement"),
    };
    // The first pattern that matches a column's declared (or, without one, stored) type gives its TDS type.
    static readonly (string, string)[] Kinds =
    {
        ("bigint", "bigint"), ("int", "int"), ("^bit", "bit"), ("dec|num|money", "decimal"),
        ("float|real|double", "float"), ("date", "datetime"), ("bin|blob|image", "varbinary"),
    };

    SqliteConnection? db;

    public void Run()
    {
        try
        {
            while (ReadMessage(out var type) is { } message)
            {
                // Only prelogin, login, SQL batch and RPC messages are answered; any other type,
                // such as an attention (cancel) request, is read and dropped with no reply, unlike
                // SQL Server, which acknowledges an attention with a DONE token.
                if (type == 0x12) Send(PreLoginReply());
                else if (type == 0x10) Send(Login(message));
                else if (type == 0x01) Send(Execute(Ucs2.GetString(message[BitConverter.ToInt32(message)..]), new(), false));
                else if (type == 0x03) Send(Rpc(message));
            }
        }
        catch (IOException) { }
        finally
        {
            db?.Dispose();
            stream.Dispose();
        }
    }

    // A message is one or more packets; the last has the end-of-message bit. The reset-connection
    // bit of a pooled connection's first request is passed over.
    byte[]? ReadMessage(out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8) { type = 0; return null; }
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    void Send(MemoryStream body)
    {
        var bytes = body.ToArray();
        byte id = 1;
        for (var at = 0; ; at += 4088)
        {
            var n = Math.Min(4088, bytes.Length - at);
            var last = at + n >= bytes.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            stream.Write(bytes, at, n);
            if (last) break;
        }
    }

    // VERSION (15.0) and ENCRYPTION = not supported, so the client goes on without TLS.
    static MemoryStream PreLoginReply()
    {
        var body = new MemoryStream();
        body.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
        return body;
    }

    MemoryStream Login(byte[] m)
    {
        string Field(int at) => Ucs2.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        var (w, body) = Writer();
        // Only an empty field at offset 40 is refused, and nothing else in the login is checked,
        // unlike SQL Server, which verifies the credentials and refuses a wrong password with
        // error 18456.
        if (Field(40) == "")
        {
            Error(w, 18456, 14, "Login failed: the stand-in takes SQL logins only.");
            Done(w, 0xFD, 2, 0);
            return body;
        }
        var database = Field(68) == "" ? "master" : Field(68);
        // A database name with no file yet gets a new empty one, because SQLite creates the file
        // on open; SQL Server instead fails the login for a database that does not exist. Names
        // differing only in case share one file.
        db = new SqliteConnection($"Data Source={Path.Combine(dataFolder, database.ToLowerInvariant() + ".db")}");
        db.Open();

        Sized(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, ""); });
        Sized(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Sized(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0, 0, 4 });
            BVarChar(t, "SQL Server stand-in");
            t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        });
        Done(w, 0xFD, 0, 0);
        return body;
    }

    // sp_executesql: the statement, its declarations, then the parameters, bound by name.
    MemoryStream Rpc(byte[] m)
    {
        var r = new BinaryReader(new MemoryStream(m));
        r.BaseStream.Position = r.ReadInt32();
        var nameLength = r.ReadUInt16();
        r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
        r.ReadUInt16();
        // A parameter flagged as default (its value was null, not DBNull) counts as not supplied.
        var values = new List<(string Name, bool Default, object? Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = Ucs2.GetString(r.ReadBytes(r.ReadByte() * 2));
            var status = r.ReadByte();
            values.Add((name, (status & 2) != 0, ReadValue(r)));
        }
        var parameters = values.Skip(2).Where(p => !p.Default).Select(p => new SqliteParameter(p.Name, p.Value ?? DBNull.Value)).ToList();
        return Execute((string)values[0].Value!, parameters, true);
    }

    static object? ReadValue(BinaryReader r)
    {
        var type = r.ReadByte();
        if (type is 0x26 or 0x68 or 0x6D or 0x6F or 0x6A or 0x6C)
        {
            r.ReadByte();
            byte scale = 0;
            if (type is 0x6A or 0x6C) { r.ReadByte(); scale = r.ReadByte(); }
            var length = r.ReadByte();
            if (length == 0) return null;
            var b = r.ReadBytes(length);
            return type switch
            {
                0x26 => length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                0x68 => b[0] != 0,
                0x6D => length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * 1e7 / 300)),
                _ => new decimal(BitConverter.ToInt32(b, 1), length > 5 ? BitConverter.ToInt32(b, 5) : 0, length > 9 ? BitConverter.ToInt32(b, 9) : 0, b[0] == 0, scale),
            };
        }
        // binary, varbinary, char, varchar, nchar, nvarchar
        r.ReadUInt16();
        var text = type is 0xA7 or 0xAF or 0xE7 or 0xEF;
        if (text) r.ReadBytes(5);
        var size = r.ReadUInt16();
        if (size == 0xFFFF) return null;
        var bytes = r.ReadBytes(size);
        return !text ? bytes : (type is 0xE7 or 0xEF ? Ucs2 : Ansi).GetString(bytes);
    }

    // scope_identity() covers one batch, as in SQL Server: the last rowid is set to 0 at the start.
    [System.Runtime.InteropServices.DllImport("e_sqlite3")]
    static extern void sqlite3_set_last_insert_rowid(IntPtr db, long rowid);

    // The begin/commit tran wrapper runs its text in one SQLite transaction, rolled back when a
    // statement fails; without it each statement commits by itself.
    MemoryStream Execute(string sql, List<SqliteParameter> parameters, bool rpc)
    {
        sqlite3_set_last_insert_rowid(db!.Handle!.DangerousGetHandle(), 0);
        var (w, body) = Writer();
        var wrapped = Wrapper.Match(sql);
        sql = Translations.Aggregate(wrapped.Success ? wrapped.Groups[1].Value : sql, (s, t) => t.Item1.Replace(s, t.Item2));
        var affected = -1;
        try
        {
            if (!string.IsNullOrWhiteSpace(sql))
            {
                using var transaction = wrapped.Success ? db!.BeginTransaction() : null;
                using var cmd = db!.CreateCommand();
                cmd.CommandText = sql;
                cmd.Transaction = transaction;
                cmd.Parameters.AddRange(parameters);
                using (var reader = cmd.ExecuteReader())
                {
                    do
                        if (reader.FieldCount > 0) Result(w, reader, rpc ? (byte)0xFF : (byte)0xFD);
                    while (reader.NextResult());
                    affected = reader.RecordsAffected;
                }
                transaction?.Commit();
            }
            Done(w, rpc ? (byte)0xFE : (byte)0xFD, affected < 0 ? 0 : 0x10, affected);
        }
        catch (SqliteException e)
        {
            // Every SQLite failure is reported as error 50000 at severity 16 with SQLite's own
            // text, unlike SQL Server, which sends the real error number and message.
            Error(w, 50000, 16, e.Message);
            Done(w, rpc ? (byte)0xFE : (byte)0xFD, 2, 0);
        }
        return body;
    }

    static void Result(BinaryWriter w, SqliteDataReader reader, byte done)
    {
        var more = reader.Read();
        var kinds = Enumerable.Range(0, reader.FieldCount)
            .Select(i => Kinds.FirstOrDefault(k => Regex.IsMatch(reader.GetDataTypeName(i).ToLowerInvariant(), k.Item1)).Item2 ?? "nvarchar")
            .ToArray();
        var rows = new List<object?[]>();
        for (; more; more = reader.Read())
            rows.Add(kinds.Select((kind, i) => reader.IsDBNull(i) ? null : kind switch
            {
                "bigint" => reader.GetInt64(i),
                "int" => reader.GetInt32(i),
                "bit" => reader.GetBoolean(i),
                "decimal" => reader.GetDecimal(i),
                "float" => reader.GetDouble(i),
                "datetime" => reader.GetDateTime(i),
                "varbinary" => reader.GetFieldValue<byte[]>(i),
                _ => (object)reader.GetString(i),
            }).ToArray());
        // Decimals are described with precision 38 and the largest scale among the returned
        // values, or 0 when there are no rows, unlike SQL Server, which sends the column's
        // declared precision and scale.
        var scales = kinds.Select((_, i) => (byte)rows.Select(row => row[i] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max()).ToArray();

        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        for (var i = 0; i < kinds.Length; i++)
        {
            w.Write(0u);
            w.Write((ushort)1);
            switch (kinds[i])
            {
                case "bigint": w.Write(new byte[] { 0x26, 8 }); break;
                case "int": w.Write(new byte[] { 0x26, 4 }); break;
                case "bit": w.Write(new byte[] { 0x68, 1 }); break;
                case "decimal": w.Write(new byte[] { 0x6A, 17, 38, scales[i] }); break;
                case "float": w.Write(new byte[] { 0x6D, 8 }); break;
                case "datetime": w.Write(new byte[] { 0x6F, 8 }); break;
                case "varbinary": w.Write((byte)0xA5); w.Write((ushort)8000); break;
                // Text columns, varchar included, are all described as nvarchar, unlike SQL
                // Server, which keeps a varchar column's own type.
                default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
            }
            BVarChar(w, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < row.Length; i++)
                WriteValue(w, kinds[i], scales[i], row[i]);
        }
        Done(w, done, 0x11, rows.Count);
    }

    static void WriteValue(BinaryWriter w, string kind, byte scale, object? value)
    {
        switch (value)
        {
            case null when kind is "varbinary" or "nvarchar": w.Write((ushort)0xFFFF); break;
            case null: w.Write((byte)0); break;
            case long l: w.Write((byte)8); w.Write(l); break;
            case int n: w.Write((byte)4); w.Write(n); break;
            case bool b: w.Write((byte)1); w.Write(b); break;
            case double f: w.Write((byte)8); w.Write(f); break;
            case decimal d:
                var units = Math.Abs(d);
                for (var k = 0; k < scale; k++) units *= 10;
                var bits = decimal.GetBits(decimal.Truncate(units));
                w.Write((byte)17);
                w.Write((byte)(d < 0 ? 0 : 1));
                w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                break;
            case DateTime t:
                w.Write((byte)8);
                w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(t.TimeOfDay.Ticks * 300 / 1e7));
                break;
            case byte[] x: w.Write((ushort)x.Length); w.Write(x); break;
            case string s:
                var text = Ucs2.GetBytes(s);
                w.Write((ushort)text.Length);
                w.Write(text);
                break;
        }
    }

    static (BinaryWriter, MemoryStream) Writer()
    {
        var body = new MemoryStream();
        return (new BinaryWriter(body), body);
    }

    static void Sized(BinaryWriter w, byte token, Action<BinaryWriter> write)
    {
        var (inner, bytes) = Writer();
        write(inner);
        w.Write(token);
        w.Write((ushort)bytes.Length);
        w.Write(bytes.ToArray());
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Ucs2.GetBytes(s));
    }

    static void Error(BinaryWriter w, int number, byte severity, string message) => Sized(w, 0xAA, t =>
    {
        t.Write(number);
        t.Write((byte)1);
        t.Write(severity);
        t.Write((ushort)message.Length);
        t.Write(Ucs2.GetBytes(message));
        BVarChar(t, "stand-in");
        BVarChar(t, "");
        t.Write(1);
    });

    static void Done(BinaryWriter w, byte token, int status, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }
}
