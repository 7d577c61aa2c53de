// Stand-in for Microsoft SQL Server. It listens on 127.0.0.1 and speaks the part of TDS that
// System.Data.SqlClient uses with encryption off, and executes only the statements that the
// extensions send. Its databases, their recovery models and their SystemConfiguration rows live in
// a plain text file, read at start and written back after each change.
// Usage: SqlServer.exe <port> <state file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        private class Database
        {
            public string Name, Recovery;
            public Dictionary<string, string> Rows = new Dictionary<string, string>();
        }

        private static readonly List<Database> databases = new List<Database>();
        private static string statePath;

        public static void Main(string[] args)
        {
            statePath = args[1];
            Database current = null;
            foreach (var line in File.ReadAllLines(statePath).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                if (char.IsWhiteSpace(line[0]))
                {
                    var row = line.Trim().Split(new[] { '=' }, 2);
                    current.Rows[row[0]] = row[1];
                    continue;
                }
                var space = line.TrimEnd().LastIndexOf(' ');
                databases.Add(current = new Database { Name = line.Substring(0, space), Recovery = line.Substring(space + 1).Trim() });
            }

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, state in {statePath}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static Database Find(string name) =>
            databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        private static void Save() => File.WriteAllLines(statePath,
            databases.SelectMany(d => new[] { $"{d.Name} {d.Recovery}" }.Concat(d.Rows.Select(r => $"    {r.Key}={r.Value}"))));

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                Database database = null;
                byte type;
                byte[] request;
                while ((request = Receive(stream, out type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    var close = false;
                    if (type == 0x12)
                    {
                        // Pre-login: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS.
                        reply.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                            15, 0, 0, 0, 0, 0, 2, 0, 0 });
                    }
                    else if (type == 0x10)
                    {
                        lock (databases)
                        {
                            // Only the database name is read from the login, and the user name and
                            // password are never checked, whereas SQL Server refuses a login with
                            // wrong credentials.
                            var name = Encoding.Unicode.GetString(request, BitConverter.ToUInt16(request, 68), 2 * BitConverter.ToUInt16(request, 70));
                            database = Find(name);
                            if (close = database == null)
                            {
                                Error(reply, 18456, 14, $"Cannot open database \"{name}\" requested by the login. The login failed.");
                            }
                            else
                            {
                                reply.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                                reply.Write((byte)0xAD);
                                reply.Write((ushort)(1 + 4 + 1 + 2 * "SqlServer".Length + 4));
                                reply.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                BVarChar(reply, "SqlServer");
                                reply.Write(new byte[] { 15, 0, 0, 0 });
                                Done(reply, 0, 0, 0);
                            }
                        }
                    }
                    else if (type == 0x01 || type == 0x03)
                    {
                        lock (databases)
                        {
                            Execute(reply, database, type, request);
                        }
                    }
                    else
                    {
                        // Any other message type, such as an attention sent to cancel a request,
                        // ends the connection without a reply, whereas SQL Server acknowledges an
                        // attention.
                        return;
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    if (close)
                    {
                        return;
                    }
                }
            }
        }

        private static void Execute(BinaryWriter reply, Database database, byte type, byte[] request)
        {
            var reader = new BinaryReader(new MemoryStream(request), Encoding.Unicode);
            reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
            string sql;
            var parameters = new Dictionary<string, string>();
            if (type == 0x01)
            {
                sql = Encoding.Unicode.GetString(reader.ReadBytes(request.Length - (int)reader.BaseStream.Position));
            }
            else
            {
                // sp_executesql: the statement, the declarations, then the named values.
                reader.ReadBytes(6);
                var values = new List<KeyValuePair<string, string>>();
                while (reader.BaseStream.Position < request.Length)
                {
                    var name = new string(reader.ReadChars(reader.ReadByte()));
                    reader.ReadByte();
                    if (reader.ReadByte() != 0xE7)
                    {
                        Error(reply, 8000, 16, "The SQL Server stand-in takes only nvarchar parameters.");
                        return;
                    }
                    values.Add(new KeyValuePair<string, string>(name, ReadNVarChar(reader, reader.ReadUInt16() == 0xFFFF)));
                }
                sql = values[0].Value;
                values.Skip(2).ToList().ForEach(v => parameters[v.Key] = v.Value);
            }

            sql = Regex.Replace(sql, @"\s+", " ").Trim();
            Match match;
            if ((match = Regex.Match(sql, @"^update SystemConfiguration set Value = @value where Id = '((?:[^']|'')*)'$", RegexOptions.IgnoreCase)).Success)
            {
                var id = match.Groups[1].Value.Replace("''", "'");
                var found = database.Rows.ContainsKey(id);
                if (found)
                {
                    database.Rows[id] = parameters["@value"];
                    Save();
                }
                Done(reply, 0x10, 0xC3, found ? 1 : 0);
            }
            else if (Regex.IsMatch(sql, @"^SELECT name FROM sys\.databases WHERE name like @pattern ORDER BY name DESC$", RegexOptions.IgnoreCase))
            {
                // LIKE here knows only % and _, and brackets are taken literally, while SQL Server
                // reads [ ] as a character range.
                var like = new Regex("^" + string.Concat(parameters["@pattern"].Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Names sort by ordinal comparison ignoring case, not by the server collation as
                // in SQL Server.
                var names = databases.Select(d => d.Name).Where(name => like.IsMatch(name)).OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                reply.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0xE7, 0, 1, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(reply, "name");
                foreach (var name in names)
                {
                    reply.Write((byte)0xD1);
                    reply.Write((ushort)(2 * name.Length));
                    reply.Write(Encoding.Unicode.GetBytes(name));
                }
                Done(reply, 0x10, 0xC1, names.Count);
            }
            else if ((match = Regex.Match(sql, @"^IF\(\(SELECT recovery_model_desc FROM sys\.databases WHERE name = @name\) <> 'FULL'\) BEGIN ALTER DATABASE \[((?:[^\]]|\]\])*)\] SET RECOVERY FULL END$", RegexOptions.IgnoreCase)).Success)
            {
                // A database that isn't there compares as NULL, and the ALTER doesn't run.
                var compared = Find(parameters["@name"]);
                var altered = Find(match.Groups[1].Value.Replace("]]", "]"));
                if (compared != null && compared.Recovery != "FULL")
                {
                    if (altered == null)
                    {
                        Error(reply, 5011, 14, $"Database '{match.Groups[1].Value}' does not exist.");
                        return;
                    }
                    altered.Recovery = "FULL";
                    Save();
                }
                Done(reply, 0, 0, 0);
            }
            else
            {
                Error(reply, 8000, 16, "The SQL Server stand-in does not execute: " + sql);
            }
        }

        private static string ReadNVarChar(BinaryReader reader, bool plp)
        {
            reader.ReadBytes(5); // collation
            var bytes = new List<byte>();
            if (plp)
            {
                if (reader.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }
                for (int chunk; (chunk = reader.ReadInt32()) > 0;)
                {
                    bytes.AddRange(reader.ReadBytes(chunk));
                }
            }
            else
            {
                var length = reader.ReadUInt16();
                if (length == 0xFFFF)
                {
                    return null;
                }
                bytes.AddRange(reader.ReadBytes(length));
            }
            return Encoding.Unicode.GetString(bytes.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void Done(BinaryWriter writer, ushort status, ushort command, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        private static void Error(BinaryWriter writer, int number, byte severity, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * "SqlServer".Length + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(severity);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(writer, "SqlServer");
            BVarChar(writer, "");
            writer.Write(1);
            Done(writer, 0x02, 0, 0);
        }

        // A message may span packets; the last has the EOM bit. A reset bit (0x08) is ignored.
        private static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                var header = ReadExactly(stream, 8);
                if (header == null)
                {
                    return null;
                }
                type = header[0];
                var data = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                if (data == null)
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] message)
        {
            const int packetData = 4088;
            byte packetId = 1;
            for (var offset = 0; offset == 0 || offset < message.Length; offset += packetData)
            {
                var length = Math.Min(packetData, message.Length - offset);
                var last = offset + length >= message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(message, offset, length);
            }
        }
    }
}
