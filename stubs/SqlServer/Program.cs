/*
 * Stand-in for Microsoft SQL Server, which can't be had here: a small TDS server on loopback that
 * answers SqlClient's PRELOGIN (no encryption) and LOGIN7, and hands the SQL of batches and of
 * sp_executesql calls to SQLite, after turning the T-SQL that Back end uses into SQLite's.
 * Usage: SqlServer <port> <database file> [<SQL file run when the database file is new>]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection _database;

        public static void Main(string[] args)
        {
            var isNew = !File.Exists(args[1]);
            _database = new SqliteConnection($"Data Source={args[1]}");
            _database.Open();
            _database.CreateFunction("NEWID", () => Guid.NewGuid().ToString());
            _database.CreateFunction("GETDATE", () => DateTime.Now);
            _database.CreateFunction("DATALENGTH", (object value) => value == null || value is DBNull ? (long?)null
                : value is byte[] bytes ? bytes.Length : Encoding.Unicode.GetByteCount(Convert.ToString(value, CultureInfo.InvariantCulture)));
            if (isNew && args.Length > 2)
            {
                Execute(File.ReadAllText(args[2]), new Dictionary<string, object>(), false);
            }

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, database {args[1]}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var (type, message) = ReadMessage(stream);
                        switch (type)
                        {
                            case 0x12: Send(stream, PreLoginResponse()); break;
                            // This stub never reads the LOGIN7 message and acknowledges every
                            // login, whereas SQL Server checks the user name and password and
                            // refuses a bad login.
                            case 0x10: Send(stream, LoginResponse()); break;
                            case 0x01: Send(stream, Batch(message)); break;
                            case 0x03: Send(stream, Rpc(message)); break;
                            case 0x06: Send(stream, Done(0xFD, 0x20, 0, 0)); break;
                            // Any packet type other than these five throws, so the error is logged
                            // and the connection closed; SQL Server also takes bulk load and
                            // transaction manager requests.
                            default: throw new InvalidDataException($"TDS packet type {type} is not supported.");
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }

        private static (byte, byte[]) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            byte type, status;
            do
            {
                var header = ReadExactly(stream, 8);
                type = header[0];
                status = header[1];
                message.Write(ReadExactly(stream, (header[2] << 8 | header[3]) - 8));
            } while ((status & 0x01) == 0);
            return (type, message.ToArray());
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + length == payload.Length;
                var total = length + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS, terminator, then their data.
            return new byte[]
            {
                0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00
            };
        }

        private static byte[] LoginResponse()
        {
            var output = new MemoryStream();
            var writer = new BinaryWriter(output, Encoding.Unicode);
            // The database is always reported under the same name, and the packet size is always
            // reported as 4096, whatever the login asked for; SQL Server switches to the login's
            // database and grants the packet size the client requested, within its limits.
            EnvChange(writer, 1, VarChar("Backend"), VarChar("master"));
            EnvChange(writer, 4, VarChar(PacketSize.ToString()), VarChar("4096"));
            EnvChange(writer, 7, new[] { (byte)Collation.Length }.Concat(Collation).ToArray(), new byte[] { 0 });
            var name = VarChar("SQL Server stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + name.Length + 4));
            writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            writer.Write(name);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            writer.Write(Done(0xFD, 0, 0, 0));
            return output.ToArray();
        }

        private static byte[] VarChar(string value)
        {
            return new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
        }

        private static void EnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
            writer.Write(type);
            writer.Write(newValue);
            writer.Write(oldValue);
        }

        private static byte[] Done(byte token, ushort status, ushort command, long count)
        {
            var done = new byte[13];
            done[0] = token;
            BitConverter.TryWriteBytes(done.AsSpan(1), status);
            BitConverter.TryWriteBytes(done.AsSpan(3), command);
            BitConverter.TryWriteBytes(done.AsSpan(5), count);
            return done;
        }

        private static byte[] Batch(byte[] message)
        {
            var headersLength = BitConverter.ToInt32(message, 0);
            return Execute(Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength), new Dictionary<string, object>(), false);
        }

        private static byte[] Rpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadInt32();
            var nameLength = reader.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString() : new string(reader.ReadChars(nameLength));
            // SQL Server runs any stored procedure named or numbered in an RPC; this stub answers
            // every procedure but sp_executesql (number 10, or a name ending in it) with an error.
            if (procedure != "10" && !procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                return Error($"Only sp_executesql is supported, not {procedure}.", true);
            }
            reader.ReadUInt16();
            var values = new List<(string, object)>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                values.Add((name, ReadValue(reader)));
            }
            // The first two RPC parameters are the statement and its declaration list; the
            // declaration is dropped, so values are never checked against declared types as SQL
            // Server does, and SQLite binds them by name.
            var parameters = values.Skip(2).ToDictionary(v => v.Item1, v => v.Item2);
            return Execute((string)values[0].Item2, parameters, true);
        }

        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                case 0x24: // GUID
                    reader.ReadByte();
                    var length = reader.ReadByte();
                    var data = reader.ReadBytes(length);
                    if (length == 0) return DBNull.Value;
                    switch (type)
                    {
                        case 0x26: return length == 1 ? data[0] : length == 2 ? BitConverter.ToInt16(data) : length == 4 ? BitConverter.ToInt32(data) : BitConverter.ToInt64(data);
                        case 0x68: return data[0] != 0;
                        case 0x6D: return length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
                        case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0);
                        default: return new Guid(data).ToString();
                    }
                case 0xE7: // NVARCHAR
                case 0xA5: // BIGVARBINARY
                    var maxLength = reader.ReadUInt16();
                    if (type == 0xE7) reader.ReadBytes(5);
                    var bytes = maxLength == 0xFFFF ? ReadPlp(reader) : ReadUShortBytes(reader);
                    if (bytes == null) return DBNull.Value;
                    return type == 0xE7 ? Encoding.Unicode.GetString(bytes) : bytes;
                case 0x63: // NTEXT
                    reader.ReadInt32();
                    reader.ReadBytes(5);
                    var textLength = reader.ReadInt32();
                    return textLength < 0 ? DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(textLength));
                default:
                    // Only the types above are read; any other throws, which closes the
                    // connection, while SQL Server accepts every TDS parameter type.
                    throw new InvalidDataException($"Parameter type 0x{type:X2} is not supported.");
            }
        }

        private static byte[] ReadUShortBytes(BinaryReader reader)
        {
            var length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue) return null;
            var data = new MemoryStream();
            for (var chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
            {
                data.Write(reader.ReadBytes(chunk));
            }
            return data.ToArray();
        }

        // The T-SQL that Back end and its schema use, in SQLite's words. NEWID, GETDATE and
        // DATALENGTH are functions of the connection.
        private static string Translate(string sql)
        {
            // SQL Server runs T-SQL as written; here only these four rewrites are made, so any
            // other T-SQL reaches SQLite unchanged and must already be valid there.
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+([^;]*)", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase);
        }

        private static byte[] Execute(string sql, Dictionary<string, object> parameters, bool rpc)
        {
            // All clients share the one SQLite connection and run one at a time under this lock,
            // so a transaction begun by one client also takes in other clients' statements until
            // it ends, unlike SQL Server's separate sessions.
            lock (_database)
            {
                var output = new MemoryStream();
                try
                {
                    // Control flow is understood only when the whole text is one IF [NOT] EXISTS
                    // (query) BEGIN ... END; the body runs when the existence check disagrees with
                    // the NOT, e.g. NOT given and no row found. SQL Server accepts IF, ELSE and
                    // nesting anywhere.
                    var ifExists = Regex.Match(sql, @"^\s*IF\s+(NOT\s+)?EXISTS\s*\((.*)\)\s*BEGIN\b(.*)\bEND\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (ifExists.Success)
                    {
                        var exists = (long)Command($"SELECT EXISTS({ifExists.Groups[2].Value})", parameters).ExecuteScalar() == 1;
                        sql = exists != ifExists.Groups[1].Success ? ifExists.Groups[3].Value : "";
                    }
                    using (var reader = Command(sql, parameters).ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                WriteResult(output, reader, rpc);
                            }
                        } while (reader.NextResult());
                        var count = reader.RecordsAffected;
                        output.Write(Done((byte)(rpc ? 0xFE : 0xFD), (ushort)(count >= 0 ? 0x10 : 0), 0xC3, Math.Max(count, 0)));
                    }
                }
                catch (SqliteException ex)
                {
                    output.Write(Error(ex.Message, rpc));
                }
                return output.ToArray();
            }
        }

        private static SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            var command = _database.CreateCommand();
            command.CommandText = Translate(sql);
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }
            return command;
        }

        private static void WriteResult(Stream output, SqliteDataReader reader, bool rpc)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // Each column takes the type of its values; mixed types are sent as text.
            var types = Enumerable.Range(0, reader.FieldCount).Select(i =>
            {
                var found = rows.Select(r => r[i]).Where(v => !(v is DBNull)).Select(v => v.GetType()).Distinct().ToArray();
                return found.Length == 1 ? found[0] : typeof(string);
            }).ToArray();

            var writer = new BinaryWriter(output, Encoding.Unicode);
            writer.Write((byte)0x81);
            writer.Write((ushort)types.Length);
            for (var i = 0; i < types.Length; i++)
            {
                writer.Write(0);
                writer.Write((ushort)0x0001);
                // Column types come from the values alone: integers go as 8-byte int, reals as
                // float, blobs as varbinary(max), and all else, including all-null or mixed
                // columns, as nvarchar(max); SQL Server reports each column's declared type.
                if (types[i] == typeof(long)) writer.Write(new byte[] { 0x26, 8 });
                else if (types[i] == typeof(double)) writer.Write(new byte[] { 0x6D, 8 });
                else if (types[i] == typeof(byte[])) writer.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                else writer.Write(new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray());
                writer.Write(VarChar(reader.GetName(i)));
            }
            foreach (var row in rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < types.Length; i++)
                {
                    var value = row[i];
                    if (types[i] == typeof(long) || types[i] == typeof(double))
                    {
                        writer.Write((byte)(value is DBNull ? 0 : 8));
                        if (value is long number) writer.Write(number);
                        else if (value is double real) writer.Write(real);
                    }
                    else if (value is DBNull)
                    {
                        writer.Write(ulong.MaxValue);
                    }
                    else
                    {
                        var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        writer.Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            writer.Write(bytes.Length);
                            writer.Write(bytes);
                        }
                        writer.Write(0);
                    }
                }
            }
            writer.Write(Done((byte)(rpc ? 0xFF : 0xFD), 0x11, 0xC1, rows.Count));
        }

        private static byte[] Error(string message, bool rpc)
        {
            var output = new MemoryStream();
            var writer = new BinaryWriter(output, Encoding.Unicode);
            var server = VarChar("stand-in");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(1);
            writer.Write(Done((byte)(rpc ? 0xFE : 0xFD), 0x02, 0, 0));
            return output.ToArray();
        }
    }
}
