// Stand-in for Microsoft SQL Server, which can't be had here. It listens on 127.0.0.1:1433, speaks just
// enough TDS 7.4 for the managed SqlClient that Mono runs (PRELOGIN without encryption, LOGIN7, SQL batches,
// RPC sp_executesql) and hands each statement to SQLite: one database file per catalog in the data folder,
// made from the catalog's schema file when it is new.
// Usage: SqlServer <data folder> <catalog>=<schema.sql> ...
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var dataFolder = Directory.CreateDirectory(args[0]).FullName;
var schemas = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => File.ReadAllText(p[1]), StringComparer.OrdinalIgnoreCase);
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, data in " + dataFolder);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client.GetStream(), dataFolder, schemas).Run()).Start();
}

class Session(NetworkStream stream, string dataFolder, Dictionary<string, string> schemas)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    int packetSize = 4096;
    SqliteConnection db;

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, body) = ReadMessage();
                var reader = new BinaryReader(new MemoryStream(body), Encoding.Unicode);
                var response = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                if (type == 0x12)
                    response.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                        15, 0, 0, 0, 0, 0, 2, 0, 0 }); // VERSION, ENCRYPTION: not supported, INSTOPT, MARS off
                else if (type == 0x10)
                    Login(reader, response);
                else if (type == 0x01)
                {
                    reader.BaseStream.Position = reader.ReadInt32(); // past ALL_HEADERS
                    Execute(Encoding.Unicode.GetString(reader.ReadBytes(body.Length)), new Dictionary<string, object>(), 0xFD, response);
                }
                else if (type == 0x03)
                    Rpc(reader, response);
                else if (type == 0x06)
                    Done(response, 0xFD, 0x20, 0);
                Send(((MemoryStream)response.BaseStream).ToArray());
            }
        }
        catch (Exception) { } // the client went away, or sent what this stand-in does not speak
        finally
        {
            db?.Dispose();
            stream.Dispose();
        }
    }

    (byte, byte[]) ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            body.Write(data);
        } while ((header[1] & 1) == 0);
        return (header[0], body.ToArray());
    }

    void Send(byte[] data)
    {
        int offset = 0, id = 1;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    void Login(BinaryReader reader, BinaryWriter response)
    {
        reader.BaseStream.Position = 8;
        int requestedSize = reader.ReadInt32();
        reader.BaseStream.Position = 68;
        int offset = reader.ReadUInt16(), length = reader.ReadUInt16();
        reader.BaseStream.Position = offset;
        string catalog = new string(reader.ReadChars(length));
        // Only the catalog name is read from the login; user name and password are never checked,
        // unlike SQL Server, which refuses a wrong login.
        if (!schemas.TryGetValue(catalog, out var schema))
        {
            Error(response, 4060, "Cannot open database \"" + catalog + "\" requested by the login. The login failed.");
            Done(response, 0xFD, 0x02, 0);
            return;
        }
        lock (schemas)
        {
            var file = Path.Combine(dataFolder, catalog + ".db");
            bool isNew = !File.Exists(file);
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            if (isNew)
                new SqliteCommand(Translate(schema), db).ExecuteNonQuery();
        }
        Token(response, 0xE3, w => { w.Write((byte)1); BVarChar(w, catalog); BVarChar(w, "master"); });
        Token(response, 0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
        Token(response, 0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "SQL Server stand-in"); w.Write(new byte[] { 15, 0, 0, 0 }); });
        Token(response, 0xE3, w => { w.Write((byte)4); BVarChar(w, requestedSize.ToString()); BVarChar(w, packetSize.ToString()); });
        Done(response, 0xFD, 0, 0);
        packetSize = requestedSize;
    }

    // sp_executesql: the statement, the declaration of its parameters, then the parameters.
    void Rpc(BinaryReader reader, BinaryWriter response)
    {
        // Whatever procedure is called is run as sp_executesql: its name is skipped and the first
        // two unnamed parameters are taken as the statement and its declaration, whereas SQL
        // Server runs the procedure named.
        reader.BaseStream.Position = reader.ReadInt32();
        int nameLength = reader.ReadUInt16();
        reader.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
        reader.ReadUInt16();
        var parameters = new Dictionary<string, object>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            string name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte();
            parameters[name == "" ? "#" + parameters.Count : name] = ReadValue(reader);
        }
        var statement = (string)parameters["#0"];
        parameters.Remove("#0");
        parameters.Remove("#1");
        Execute(statement, parameters, 0xFE, response);
    }

    static object ReadValue(BinaryReader reader)
    {
        byte type = reader.ReadByte();
        if (type == 0xE7 || type == 0xEF) // NVARCHAR, NCHAR
        {
            int maxLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                int length = reader.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (reader.ReadUInt64() == ulong.MaxValue)
                return DBNull.Value;
            var text = new MemoryStream();
            for (int chunk; (chunk = reader.ReadInt32()) > 0;)
                text.Write(reader.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        reader.ReadByte();
        int size = reader.ReadByte();
        if (size == 0)
            return DBNull.Value;
        if (type == 0x26 || type == 0x68) // INTN, BITN
            return size switch { 1 => reader.ReadByte(), 2 => reader.ReadInt16(), 4 => reader.ReadInt32(), _ => reader.ReadInt64() };
        if (type == 0x6F && size == 8) // DATETIMN: days since 1900, then 1/300 seconds
            return new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddMilliseconds(reader.ReadUInt32() * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff");
        // Any other parameter type ends the whole session, since Run swallows the exception and
        // closes the stream, where SQL Server accepts such parameters.
        throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
    }

    /// <summary>
    /// Only these two T-SQL forms are rewritten; other T-SQL reaches SQLite as written, so
    /// statements SQL Server would run can fail here.
    /// </summary>
    static string Translate(string sql) => Regex.Replace(Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", RegexOptions.IgnoreCase),
        @"\bGETDATE\(\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", RegexOptions.IgnoreCase);

    void Execute(string sql, Dictionary<string, object> parameters, byte doneToken, BinaryWriter response)
    {
        var command = new SqliteCommand(Translate(sql), db);
        foreach (var parameter in parameters)
            command.Parameters.AddWithValue(parameter.Key, parameter.Value);
        try
        {
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                // Every result column is sent as either an 8-byte integer or a Unicode string, not
                // as the type SQL Server would report; a column holding only nulls counts as
                // integer when SQLite's declared type name contains INT.
                var isInteger = Enumerable.Range(0, reader.FieldCount).Select(i => rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull) is long
                    || rows.All(r => r[i] is DBNull) && reader.GetDataTypeName(i).Contains("INT", StringComparison.OrdinalIgnoreCase)).ToArray();
                response.Write((byte)0x81);
                response.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    response.Write(0);
                    response.Write((ushort)1);
                    if (isInteger[i])
                        response.Write(new byte[] { 0x26, 8 });
                    else
                    {
                        response.Write((byte)0xE7);
                        response.Write((ushort)8000);
                        response.Write(Collation);
                    }
                    BVarChar(response, reader.GetName(i));
                }
                foreach (var row in rows)
                {
                    response.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                        if (isInteger[i])
                        {
                            response.Write((byte)(row[i] is DBNull ? 0 : 8));
                            if (row[i] is long number)
                                response.Write(number);
                        }
                        else if (row[i] is DBNull)
                            response.Write((ushort)0xFFFF);
                        else
                        {
                            var bytes = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                            response.Write((ushort)bytes.Length);
                            response.Write(bytes);
                        }
                }
                Done(response, doneToken, 0x11, rows.Count);
            } while (reader.NextResult());
            Done(response, doneToken, (ushort)(reader.RecordsAffected < 0 ? 0 : 0x10), Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception e)
        {
            // All failures carry error number 50000 and SQLite's message, not the number SQL
            // Server gives for that error.
            Error(response, 50000, e.Message);
            Done(response, doneToken, 0x02, 0);
        }
    }

    static void Token(BinaryWriter response, byte token, Action<BinaryWriter> write)
    {
        var body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        write(body);
        var bytes = ((MemoryStream)body.BaseStream).ToArray();
        response.Write(token);
        response.Write((ushort)bytes.Length);
        response.Write(bytes);
    }

    static void Error(BinaryWriter response, int number, string message) => Token(response, 0xAA, w =>
    {
        w.Write(number);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(w, "127.0.0.1");
        BVarChar(w, "");
        w.Write(1);
    });

    static void Done(BinaryWriter response, byte token, ushort status, long rowCount)
    {
        response.Write(token);
        response.Write(status);
        response.Write((ushort)0);
        response.Write(rowCount);
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
