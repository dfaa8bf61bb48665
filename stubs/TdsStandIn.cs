// Stand-in for SQL Server, for the tests and the example only: a small TDS 7.4 listener that
// answers Microsoft.Data.SqlClient and runs every statement in SQLite (Microsoft.Data.Sqlite), one
// SQLite file per database name. SQL Server sign-in only, no encryption, no MARS.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TelteFen.Tools.StandIn;

/// <summary>
/// Stand-in for SQL Server: listens on localhost and hands every statement to SQLite.
/// </summary>
public sealed class TdsStandIn : IDisposable
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    // T-SQL to SQLite: N'' literals lose the N, a dbo. prefix is dropped, [name] becomes "name".
    static readonly Regex Tsql = new(@"(\bN)?('(?:[^']|'')*')|(?:\[dbo\]|\bdbo)\.|\[((?:[^\]]|\]\])*)\]", RegexOptions.IgnoreCase);
    static readonly Regex BulkMetadata = new(@"select @@trancount;.*SET FMTONLY ON\s*select \* from (.+?)\s*SET FMTONLY OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex InsertBulk = new(@"^\s*insert bulk (.+?) \(", RegexOptions.IgnoreCase);
    static readonly Regex CreateProcedure = new(@"^\s*CREATE\s+(?:OR\s+ALTER\s+)?PROC(?:EDURE)?\s+(\S+).*?\s+AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    readonly TcpListener listener;
    readonly string user, password, dataDir;
    /// <summary>Receives a line for each request when set.</summary>
    public Action<string>? Log;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Starts listening on localhost:port (0 takes a free port) for the one login user/password;
    /// database files go to dataDir.
    /// </summary>
    public TdsStandIn(int port, string user, string password, string dataDir)
    {
        (this.user, this.password, this.dataDir) = (user, password, dataDir);
        Directory.CreateDirectory(dataDir);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    /// <summary>Arguments: [port (1433)] [user (sa)] [password (StandIn1)] [data folder].</summary>
    public static void Main(string[] args)
    {
        string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
        var standIn = new TdsStandIn(int.Parse(Arg(0, "1433")), Arg(1, "sa"), Arg(2, "StandIn1"),
            Arg(3, Path.Combine(Path.GetTempPath(), "tds-standin")));
        standIn.Log = Console.WriteLine;
        Console.WriteLine($"SQL Server stand-in listening on localhost:{standIn.Port}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => listener.Stop();

    void Accept()
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException) { }
    }

    void Serve(TcpClient client)
    {
        SqliteConnection? db = null;
        string? bulkTable = null;
        try
        {
            var stream = client.GetStream();
            while (true)
            {
                var (type, message) = Read(stream);
                var w = new BinaryWriter(new MemoryStream());
                var r = new BinaryReader(new MemoryStream(message));
                if (type is 0x01 or 0x03 or 0x0E)
                    r.ReadBytes(r.ReadInt32() - 4);  // ALL_HEADERS
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: db = Login(message, w); break;
                    case 0x01: Batch(db!, Encoding.Unicode.GetString(r.ReadBytes(message.Length)), w, ref bulkTable); break;
                    case 0x03: Rpc(db!, r, w); break;
                    case 0x07: BulkLoad(db!, bulkTable!, r, w); break;
                    case 0x0E: Transaction(db!, r.ReadUInt16(), w); break;
                    case 0x06: Done(w, 0xFD, 0x20, 0, 0); break;  // attention
                }
                Send(stream, ((MemoryStream)w.BaseStream).ToArray());
                if (type == 0x10 && db == null)
                    break;
            }
        }
        catch (Exception e)
        {
            Log?.Invoke("connection closed: " + e.Message);
        }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    /// <summary>Reads one message: packets up to the one marked end of message.</summary>
    static (byte, byte[]) Read(Stream s)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            s.ReadExactly(header);
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            s.ReadExactly(part);
            body.Write(part);
        } while ((header[1] & 1) == 0);
        return (header[0], body.ToArray());
    }

    /// <summary>Sends one reply (tabular result) in packets of PacketSize.</summary>
    static void Send(Stream s, byte[] data)
    {
        byte id = 1;
        for (int at = 0; at == 0 || at < data.Length; at += PacketSize - 8)
        {
            int n = Math.Min(PacketSize - 8, data.Length - at);
            s.Write([0x04, (byte)(at + n >= data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0]);
            s.Write(data, at, n);
        }
    }

    static void PreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS (0: off); each announced by token,
        // offset and length (big-endian) ahead of the data.
        byte[] tokens = [0, 1, 2, 4];
        byte[][] options = [[16, 0, 0x03, 0xE8, 0, 0], [2], [0], [0]];
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; offset += options[i++].Length)
            w.Write([tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
        w.Write((byte)0xFF);
        foreach (var option in options)
            w.Write(option);
    }

    SqliteConnection? Login(byte[] m, BinaryWriter w)
    {
        string Field(int at, bool hidden = false)
        {
            var bytes = m.AsSpan(BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2).ToArray();
            for (int i = 0; hidden && i < bytes.Length; i++)
            {
                // LOGIN7 sends the password with each byte's nibbles swapped, then XORed with 0xA5.
                int b = bytes[i] ^ 0xA5;
                bytes[i] = (byte)(b << 4 | b >> 4);
            }
            return Encoding.Unicode.GetString(bytes);
        }
        string login = Field(40), database = Field(68) is { Length: > 0 } name ? name : "master";
        Log?.Invoke($"login: {login} to {database}");
        if (login != user || Field(44, true) != password)
        {
            Error(w, 18456, 14, $"Login failed for user '{login}'.");
            Done(w, 0xFD, 2, 0, 0);
            return null;
        }
        var db = new SqliteConnection($"Data Source={Path.Combine(dataDir, database + ".db")};Default Timeout=1");
        db.Open();
        Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, database); BVarChar(b, "master"); });
        Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
        Token(w, 0xE3, b => { b.Write((byte)4); BVarChar(b, $"{PacketSize}"); BVarChar(b, $"{PacketSize}"); });
        Token(w, 0xAD, b => { b.Write((byte)1); b.Write([0x74, 0, 0, 4]); BVarChar(b, "SQL Server stand-in"); b.Write([16, 0, 0x03, 0xE8]); });
        Done(w, 0xFD, 0, 0, 0);
        return db;
    }

    void Batch(SqliteConnection db, string sql, BinaryWriter w, ref string? bulkTable)
    {
        Log?.Invoke("batch: " + sql);
        if (InsertBulk.Match(sql) is { Success: true } bulk)
        {
            // The rows follow in a bulk-load message.
            bulkTable = Translate(bulk.Groups[1].Value);
            Done(w, 0xFD, 0, 0, 0);
        }
        else if (BulkMetadata.Match(sql) is { Success: true } metadata)
        {
            // SqlBulkCopy's first question: @@trancount, the table's columns, then one row per
            // column whose fourth value is its collation name.
            string table = Translate(metadata.Groups[1].Value);
            Run(db, $"SELECT 0; SELECT * FROM {table} LIMIT 0; SELECT cid + 1, name, NULL, NULL FROM pragma_table_info($table)",
                [("$table", table.Trim('"'))], w, false);
        }
        else if (CreateProcedure.Match(sql) is { Success: true } procedure)
            Run(db, "CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY, body TEXT); INSERT OR REPLACE INTO __procedures VALUES ($name, $body)",
                [("$name", ProcedureName(procedure.Groups[1].Value)), ("$body", procedure.Groups[2].Value)], w, false);
        else
            Run(db, Translate(sql), [], w, false);
    }

    void Rpc(SqliteConnection db, BinaryReader r, BinaryWriter w)
    {
        int length = r.ReadUInt16();
        string name = length == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
        r.ReadUInt16();  // option flags
        var parameters = new List<(string, object?)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string parameter = ReadBVarChar(r);
            r.ReadByte();  // status flags
            parameters.Add((parameter, ReadValue(r, ReadType(r))));
        }
        Log?.Invoke($"rpc: {name} {string.Join(", ", parameters)}");
        // sp_executesql: the statement, the parameters' declarations, then their values.
        if (name == "sp_executesql")
            Run(db, Translate((string)parameters[0].Item2!), parameters.Skip(2), w, true);
        else if (ProcedureBody(db, ProcedureName(name)) is string body)
            Run(db, Translate(body), parameters, w, true);
        else
        {
            Error(w, 2812, 16, $"Could not find stored procedure '{name}'.");
            Done(w, 0xFE, 2, 0, 0);
        }
    }

    /// <summary>
    /// A transaction manager request: begin (5), commit (7) or roll back (8) the SQLite
    /// transaction, and tell the client with an ENVCHANGE that carries the transaction's id.
    /// </summary>
    void Transaction(SqliteConnection db, int request, BinaryWriter w)
    {
        Log?.Invoke("transaction: " + request);
        void Execute(string sql)
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        int status = 0;
        try
        {
            Execute(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK");
        }
        catch (SqliteException e) when (request == 7)
        {
            // A commit that can't have its lock ends as a deadlock victim's would: rolled back.
            Error(w, Number(e), 16, e.Message);
            Execute("ROLLBACK");
            (request, status) = (8, 2);
        }
        byte[] none = [0], id = [8, 1, 0, 0, 0, 0, 0, 0, 0];
        Token(w, 0xE3, b => { b.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10)); b.Write(request == 5 ? id : none); b.Write(request == 5 ? none : id); });
        Done(w, 0xFD, status, 0, 0);
    }

    void BulkLoad(SqliteConnection db, string table, BinaryReader r, BinaryWriter w)
    {
        // COLMETADATA, then a ROW token for each row, then DONE.
        r.ReadByte();
        var columns = new (byte, int)[r.ReadUInt16()];
        var names = new string[columns.Length];
        for (int i = 0; i < columns.Length; i++)
        {
            r.ReadBytes(6);  // user type, flags
            columns[i] = ReadType(r);
            names[i] = ReadBVarChar(r);
        }
        string columnList = string.Join(", ", names.Select(Quote));
        var sql = new StringBuilder();
        var values = new List<(string, object?)>();
        while (r.ReadByte() == 0xD1)
        {
            sql.Append($"INSERT INTO {table} ({columnList}) VALUES ({string.Join(", ", names.Select((_, i) => $"@p{values.Count + i}"))});");
            foreach (var column in columns)
                values.Add(($"@p{values.Count}", ReadValue(r, column)));
        }
        Log?.Invoke($"bulk load: {values.Count / Math.Max(columns.Length, 1)} rows into {table}");
        Run(db, sql.ToString(), values, w, false);
    }

    /// <summary>
    /// Runs sql in SQLite and writes its result sets, the row count and any error as SQL Server
    /// would; an RPC's results close with DONEPROC.
    /// </summary>
    void Run(SqliteConnection db, string sql, IEnumerable<(string Name, object? Value)> parameters, BinaryWriter w, bool rpc)
    {
        byte done = rpc ? (byte)0xFE : (byte)0xFD;
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                var rows = new List<object?[]>();
                while (reader.Read())
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                Results(w, reader, declared, rows);
                Done(w, rpc ? (byte)0xFF : done, 0x11, 0xC1, rows.Count);  // more, count; a SELECT
            } while (reader.NextResult());
            Done(w, done, reader.RecordsAffected < 0 ? 0 : 0x10, 0, Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception e) when (e is SqliteException or InvalidOperationException)
        {
            Log?.Invoke("error: " + e.Message);
            Error(w, Number(e), 16, e.Message);
            Done(w, done, 2, 0, 0);
        }
    }

    /// <summary>SQLite's error as the SQL Server error number that fits it.</summary>
    static int Number(Exception e) => e is SqliteException { SqliteErrorCode: 5 or 6 } ? 1205
        : e.Message.Contains("no such table") ? 208
        : e.Message.Contains("no such column") ? 207
        : e.Message.Contains("already exists") ? 2714
        : e.Message.Contains("syntax error") ? 102
        : e.Message.Contains("UNIQUE constraint") ? 2627
        : e.Message.Contains("NOT NULL constraint") ? 515
        : 50000;

    /// <summary>COLMETADATA and a ROW token for each row.</summary>
    static void Results(BinaryWriter w, SqliteDataReader reader, string[] declared, List<object?[]> rows)
    {
        // A column is nvarchar when it holds text, float when it holds reals, int when every
        // integer fits and bigint otherwise; with no values, its declared type decides.
        var types = new byte[declared.Length];  // 4: int, 8: bigint, 0x6D: float, 0xE7: nvarchar
        w.Write((byte)0x81);
        w.Write((ushort)declared.Length);
        for (int i = 0; i < declared.Length; i++)
        {
            var values = rows.Select(row => row[i]).Where(v => v != null).ToList();
            string type = declared[i].ToUpperInvariant();
            types[i] = values.Any(v => v is string or byte[]) ? (byte)0xE7
                : values.Any(v => v is double) ? (byte)0x6D
                : values.Count > 0 ? (values.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? (byte)4 : (byte)8)
                : type.Contains("INT") ? (type.Contains("BIG") ? (byte)8 : (byte)4)
                : type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB") ? (byte)0x6D : (byte)0xE7;
            w.Write(0);
            w.Write((ushort)0x05);  // nullable, updatable
            if (types[i] == 0xE7)
            {
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else
                w.Write([types[i] == 0x6D ? (byte)0x6D : (byte)0x26, types[i] == 4 ? (byte)4 : (byte)8]);
            BVarChar(w, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                byte[]? data = row[i] is not { } v ? null : types[i] switch
                {
                    4 => BitConverter.GetBytes(Convert.ToInt32(v)),
                    8 => BitConverter.GetBytes(Convert.ToInt64(v)),
                    0x6D => BitConverter.GetBytes(Convert.ToDouble(v)),
                    _ => Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!),
                };
                if (types[i] == 0xE7)
                    w.Write((ushort)(data?.Length ?? 0xFFFF));
                else
                    w.Write((byte)(data?.Length ?? 0));
                w.Write(data ?? []);
            }
        }
    }

    /// <summary>TYPE_INFO of a parameter or bulk column: int, bigint, bit, float, datetime (all nullable), nvarchar, ntext.</summary>
    static (byte Type, int Length) ReadType(BinaryReader r)
    {
        byte type = r.ReadByte();
        int length = type switch { 0xE7 => r.ReadUInt16(), 0x63 => r.ReadInt32(), _ => r.ReadByte() };
        if (type is 0xE7 or 0x63)
            r.ReadBytes(5);  // collation
        return (type, length);
    }

    static object? ReadValue(BinaryReader r, (byte Type, int Length) column)
    {
        if (column is (0xE7, 0xFFFF))
        {
            // nvarchar(max): total length, then chunks up to an empty one.
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (int n; (n = r.ReadInt32()) > 0;)
                text.Write(r.ReadBytes(n));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        int size = column.Type switch { 0xE7 => r.ReadUInt16(), 0x63 => r.ReadInt32(), _ => r.ReadByte() };
        if (column.Type == 0xE7 ? size == 0xFFFF : size <= 0 && column.Type != 0x63)
            return null;
        byte[] v = r.ReadBytes(size);
        return column.Type switch
        {
            0xE7 or 0x63 => Encoding.Unicode.GetString(v),
            0x6D => size == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
            // datetime: days since 1900-01-01, then 300ths of a second since midnight.
            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(BitConverter.ToUInt32(v, 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff"),
            _ => size switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
        };
    }

    static string? ProcedureBody(SqliteConnection db, string name)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT body FROM __procedures WHERE name = $name";
        command.Parameters.AddWithValue("$name", name);
        try { return command.ExecuteScalar() as string; }
        catch (SqliteException) { return null; }  // no procedure made yet
    }

    static string ProcedureName(string name) => Translate(name).Trim('"').ToLowerInvariant();

    static string Translate(string sql) => Tsql.Replace(sql, m => m.Groups[2].Success ? m.Groups[2].Value
        : m.Groups[3].Success ? Quote(m.Groups[3].Value.Replace("]]", "]")) : "");

    static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    static void Error(BinaryWriter w, int number, byte severity, string message) => Token(w, 0xAA, b =>
    {
        b.Write(number);
        b.Write((byte)1);
        b.Write(severity);
        b.Write((ushort)message.Length);
        b.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(b, "stand-in");
        BVarChar(b, "");
        b.Write(1);
    });

    static void Done(BinaryWriter w, byte token, int status, int command, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(count);
    }

    /// <summary>A token with a two-byte length ahead of its body.</summary>
    static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
    {
        var data = new MemoryStream();
        body(new BinaryWriter(data));
        w.Write(type);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static string ReadBVarChar(BinaryReader r) => Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
}
