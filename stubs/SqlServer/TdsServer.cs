// Stand-in for Microsoft SQL Server (not the real server): a plain TDS 7.4 listener on 127.0.0.1:1433
// that answers what System.Data.SqlClient sends for this program and hands the SQL to SQLite.
// Each database is the SQLite file <data-dir>/<name>.db; master has no file. SQL login is checked against
// the start arguments; a Windows (integrated) login is taken without checking its ticket.
// Start: dotnet run --project stubs/SqlServer -- <data-dir> <user> <password>
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.SqlServer
{
    public class TdsServer
    {
        public static void Main(string[] args)
        {
            new TdsServer(args[0], args[1], args[2]).Start(1433);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, databases in " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        private static readonly string[] SystemDatabases = { "master", "model", "msdb", "tempdb" };

        public TdsServer(string dataDir, string user, string password)
        {
            DataDir = Path.GetFullPath(dataDir);
            User = user;
            Password = password;
            Directory.CreateDirectory(DataDir);
        }

        public string DataDir { get; }

        public string User { get; }

        public string Password { get; }

        public void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public string DatabaseFile(string name)
        {
            return Path.Combine(DataDir, name + ".db");
        }

        public bool Exists(string name)
        {
            return name.Equals("master", StringComparison.OrdinalIgnoreCase) || File.Exists(DatabaseFile(name));
        }

        public IEnumerable<string> Databases()
        {
            return SystemDatabases.Concat(Directory.GetFiles(DataDir, "*.db").Select(Path.GetFileNameWithoutExtension));
        }
    }

    /// <summary>One client connection: its own thread, its own SQLite connections.</summary>
    internal class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly byte[] ReturnStatus = { 0x79, 0, 0, 0, 0 };
        private static readonly Regex ThreePartName = new Regex(@"(?:\[([^\]]+)\]|([A-Za-z_][\w$#@]*))\s*\.\s*(?:\[dbo\]|dbo)?\s*\.\s*", RegexOptions.IgnoreCase);
        private static readonly Regex TwoPartName = new Regex(@"(?:\[dbo\]|\bdbo)\s*\.\s*", RegexOptions.IgnoreCase);
        private static readonly Regex Backup = new Regex(@"^BACKUP\s+DATABASE\s+(?:\[((?:[^\]]|\]\])+)\]|(\w+))\s+TO\s+DISK\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
        private static readonly Regex NoOp = new Regex(@"^(ALTER\s+DATABASE|DBCC)\b", RegexOptions.IgnoreCase);

        private readonly TdsServer server;
        private readonly TcpClient client;
        private readonly Dictionary<string, SQLiteConnection> connections = new Dictionary<string, SQLiteConnection>(StringComparer.OrdinalIgnoreCase);
        private NetworkStream stream;
        private int packetSize = 4096;
        private string database = "master";

        public Session(TdsServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(out type)) != null)
                    {
                        if (type == 0x12)
                        {
                            SendPrelogin();
                        }
                        else if (type == 0x10 && !Login(message))
                        {
                            return;
                        }
                        else if (type == 0x01)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<KeyValuePair<string, object>>(), false);
                        }
                        else if (type == 0x03)
                        {
                            Rpc(message);
                        }
                        else if (type == 0x06)
                        {
                            Send(Done(0xFD, 0x20, 0, 0));
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
            finally
            {
                foreach (SQLiteConnection conn in connections.Values)
                {
                    conn.Dispose();
                }
            }
        }

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>Sends one reply message (type 0x04), split into packets of the agreed size.</summary>
        private void Send(byte[] payload)
        {
            int max = packetSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(max, payload.Length - offset);
                bool last = offset + size >= payload.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < payload.Length);
        }

        private void SendPrelogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off)
            byte[] options = { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF };
            byte[] data = { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 };
            // This server never negotiates TLS, unlike SQL Server, so a client whose connection
            // string demands encryption cannot connect.
            Send(options.Concat(data).ToArray());
        }

        private bool Login(byte[] message)
        {
            bool integrated = (message[25] & 0x80) != 0;
            string user = LoginString(message, 40);
            byte[] password = LoginBytes(message, 44);
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            string requested = LoginString(message, 68);
            string db = string.IsNullOrEmpty(requested) ? "master" : requested;
            if (!integrated && (user != server.User || Encoding.Unicode.GetString(password) != server.Password))
            {
                Send(Concat(Error(18456, 14, string.Format("Login failed for user '{0}'.", user)), Done(0xFD, 0x02, 0, 0)));
                return false;
            }
            if (!server.Exists(db))
            {
                Send(Concat(Error(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", db)), Done(0xFD, 0x02, 0, 0)));
                return false;
            }
            database = db;
            int requestedSize = BitConverter.ToInt32(message, 8);
            int size = requestedSize >= 512 && requestedSize <= 32767 ? requestedSize : 4096;

            MemoryStream collation = new MemoryStream();
            collation.WriteByte(7);
            collation.WriteByte((byte)Collation.Length);
            collation.Write(Collation, 0, Collation.Length);
            collation.WriteByte(0);
            MemoryStream ack = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ack);
            bw.Write((byte)1);
            bw.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarchar(bw, "SQL Server stand-in");
            bw.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Send(Concat(
                Token(0xE3, Concat(new byte[] { 1 }, BVarchar(db), BVarchar("master"))),
                Token(0xE3, collation.ToArray()),
                Token(0xE3, Concat(new byte[] { 4 }, BVarchar(size.ToString(CultureInfo.InvariantCulture)), BVarchar("4096"))),
                Token(0xAD, ack.ToArray()),
                Done(0xFD, 0, 0, 0)));
            packetSize = size;
            return true;
        }

        private static byte[] LoginBytes(byte[] message, int offset)
        {
            int ib = BitConverter.ToUInt16(message, offset);
            int cch = BitConverter.ToUInt16(message, offset + 2);
            return message.Skip(ib).Take(cch * 2).ToArray();
        }

        private static string LoginString(byte[] message, int offset)
        {
            return Encoding.Unicode.GetString(LoginBytes(message, offset));
        }

        private void Rpc(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, pos);
            pos += 2;
            string procedure;
            if (nameLength == 0xFFFF)
            {
                // Only sp_executesql is known among procedure ids; any other id becomes a "#n"
                // name and is answered as a missing procedure.
                procedure = BitConverter.ToUInt16(message, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(message, pos);
                pos += 2;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(message, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            try
            {
                while (pos < message.Length)
                {
                    int length = message[pos++];
                    string name = Encoding.Unicode.GetString(message, pos, length * 2);
                    pos += length * 2 + 1;
                    parameters.Add(new KeyValuePair<string, object>(name, ReadValue(message, ref pos)));
                }
            }
            catch (NotSupportedException ex)
            {
                Send(Concat(Error(8009, 16, ex.Message), Done(0xFE, 0x02, 0, 0)));
                return;
            }

            if (procedure == "sp_executesql")
            {
                Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), true);
            }
            else if (procedure.Equals("UP_EC_RestoreDatabase", StringComparison.OrdinalIgnoreCase))
            {
                Restore(parameters.ToDictionary(p => p.Key, p => p.Value as string, StringComparer.OrdinalIgnoreCase));
            }
            else
            {
                Send(Concat(Error(2812, 16, string.Format("Could not find stored procedure '{0}'.", procedure)), Done(0xFE, 0x02, 0, 0)));
            }
        }

        private static object ReadValue(byte[] message, ref int pos)
        {
            byte type = message[pos++];
            if (type == 0x26)
            {
                pos++;
                int length = message[pos++];
                long value = 0;
                for (int i = length - 1; i >= 0; i--)
                {
                    value = (value << 8) | message[pos + i];
                }
                pos += length;
                return length == 0 ? null : (object)value;
            }
            if (type != 0xE7 && type != 0xEF)
            {
                // Parameters of any type other than the integer family and varchar/nvarchar make
                // the whole call fail here, whereas SQL Server accepts them.
                throw new NotSupportedException(string.Format("The stand-in takes no parameter of type 0x{0:X2}.", type));
            }
            int maxLength = BitConverter.ToUInt16(message, pos);
            pos += 2 + Collation.Length;
            if (maxLength != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(message, pos);
                pos += 2;
                if (length == 0xFFFF)
                {
                    return null;
                }
                pos += length;
                return Encoding.Unicode.GetString(message, pos - length, length);
            }
            ulong total = BitConverter.ToUInt64(message, pos);
            pos += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream text = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(message, pos)) != 0)
            {
                text.Write(message, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>UP_EC_RestoreDatabase: copies @backpath/@backFile to the database file of @dbname.</summary>
        private void Restore(Dictionary<string, string> parameters)
        {
            string source = Path.Combine(parameters["@backpath"] ?? string.Empty, parameters["@backFile"] ?? string.Empty);
            if (!File.Exists(source))
            {
                Send(Concat(Error(3201, 16, string.Format("Cannot open backup device '{0}'.", source)), Done(0xFE, 0x02, 0, 0)));
                return;
            }
            File.Copy(source, server.DatabaseFile(parameters["@dbname"]), true);
            Send(Concat(ReturnStatus, Done(0xFE, 0x10, 0, 1)));
        }

        /// <summary>Runs a batch (or sp_executesql's statement); every statement ends with its own DONE.</summary>
        private void Execute(string text, List<KeyValuePair<string, object>> parameters, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            MemoryStream reply = new MemoryStream();
            // Splitting only tracks ' and " quotes, unlike SQL Server's parser, so a ';' inside
            // brackets or a comment splits the batch.
            List<string> statements = Regex.IsMatch(text, @"\bDROP\s+DATABASE\b", RegexOptions.IgnoreCase) ? new List<string> { text } : Split(text);
            for (int i = 0; i < statements.Count; i++)
            {
                ushort more = (ushort)(rpc || i < statements.Count - 1 ? 0x01 : 0x00);
                try
                {
                    byte[] tokens = Run(statements[i], parameters, done, more);
                    reply.Write(tokens, 0, tokens.Length);
                }
                catch (Exception ex)
                {
                    // Every failure, whatever its cause, is reported under one fixed number and
                    // severity with SQLite's own message instead of SQL Server's, and the rest of
                    // the batch is skipped.
                    byte[] error = Concat(Error(50000, 16, ex.Message), Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0));
                    reply.Write(error, 0, error.Length);
                    Send(reply.ToArray());
                    return;
                }
            }
            if (rpc)
            {
                byte[] end = Concat(ReturnStatus, Done(0xFE, 0, 0, 0));
                reply.Write(end, 0, end.Length);
            }
            if (reply.Length == 0)
            {
                byte[] empty = Done(0xFD, 0, 0, 0);
                reply.Write(empty, 0, empty.Length);
            }
            Send(reply.ToArray());
        }

        private byte[] Run(string statement, List<KeyValuePair<string, object>> parameters, byte done, ushort more)
        {
            string sql = statement.Trim();
            if (Regex.IsMatch(sql, @"\bDROP\s+DATABASE\b", RegexOptions.IgnoreCase))
            {
                // The database to drop is taken from the @database parameter, and the name in the
                // statement text is ignored; without that parameter nothing is dropped, yet
                // success is still reported, unlike SQL Server.
                string name = parameters.Where(p => p.Key.Equals("@database", StringComparison.OrdinalIgnoreCase)).Select(p => p.Value as string).FirstOrDefault();
                SQLiteConnection open;
                if (name != null && connections.TryGetValue(name, out open))
                {
                    open.Dispose();
                    connections.Remove(name);
                }
                if (name != null && File.Exists(server.DatabaseFile(name)))
                {
                    File.Delete(server.DatabaseFile(name));
                }
                return Done(done, more, 0, 0);
            }
            // ALTER DATABASE and DBCC do nothing here and only report success.
            if (NoOp.IsMatch(sql))
            {
                return Done(done, more, 0, 0);
            }
            Match backup = Backup.Match(sql);
            if (backup.Success)
            {
                string name = backup.Groups[1].Success ? backup.Groups[1].Value.Replace("]]", "]") : backup.Groups[2].Value;
                if (!File.Exists(server.DatabaseFile(name)))
                {
                    throw new InvalidOperationException(string.Format("Database '{0}' does not exist.", name));
                }
                // The "backup" is a plain copy of the SQLite file to the given path, not a SQL
                // Server backup set; anything after the disk path, such as WITH options, is
                // ignored.
                File.Copy(server.DatabaseFile(name), backup.Groups[3].Value.Replace("''", "'"), true);
                return Done(done, more, 0, 0);
            }

            // A three-part name runs the statement in that database; dbo. is dropped.
            string target = database;
            // If several three-part names appear, the last one wins, so the whole statement runs
            // in one database; SQL Server would resolve each name separately.
            sql = ThreePartName.Replace(sql, m =>
            {
                target = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                return string.Empty;
            });
            sql = TwoPartName.Replace(sql, string.Empty);
            SQLiteConnection conn = Connection(target);
            // The list holds model, msdb and tempdb, yet only master and the .db files can be
            // opened, so the other three fail with "does not exist".
            if (sql.IndexOf("sysdatabases", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                using (SQLiteCommand refresh = new SQLiteCommand("delete from temp.sysdatabases", conn))
                {
                    refresh.ExecuteNonQuery();
                    refresh.CommandText = "insert into temp.sysdatabases(name) values (@db)";
                    SQLiteParameter db = refresh.Parameters.Add("@db", System.Data.DbType.String);
                    foreach (string name in server.Databases())
                    {
                        db.Value = name;
                        refresh.ExecuteNonQuery();
                    }
                }
            }
            using (SQLiteCommand command = new SQLiteCommand(sql, conn))
            {
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        return Done(done, (ushort)(more | 0x10), 0, Math.Max(reader.RecordsAffected, 0));
                    }
                    MemoryStream result = new MemoryStream();
                    BinaryWriter bw = new BinaryWriter(result);
                    bw.Write((byte)0x81);
                    bw.Write((ushort)reader.FieldCount);
                    // Every column is described as nullable nvarchar(max) and sent as invariant
                    // text, so a client that calls a typed getter such as GetInt32 fails where SQL
                    // Server would return the real type.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // nvarchar(max), nullable
                        bw.Write(0);
                        bw.Write((ushort)0x0001);
                        bw.Write((byte)0xE7);
                        bw.Write((ushort)0xFFFF);
                        bw.Write(Collation);
                        WriteBVarchar(bw, reader.GetName(i));
                    }
                    long rows = 0;
                    while (reader.Read())
                    {
                        rows++;
                        bw.Write((byte)0xD1);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.IsDBNull(i))
                            {
                                bw.Write(ulong.MaxValue);
                                continue;
                            }
                            byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                            bw.Write((ulong)value.Length);
                            if (value.Length > 0)
                            {
                                bw.Write(value.Length);
                                bw.Write(value);
                            }
                            bw.Write(0);
                        }
                    }
                    bw.Write(Done(done, (ushort)(more | 0x10), 0xC1, rows));
                    return result.ToArray();
                }
            }
        }

        private SQLiteConnection Connection(string name)
        {
            SQLiteConnection conn;
            if (connections.TryGetValue(name, out conn))
            {
                return conn;
            }
            if (!server.Exists(name))
            {
                throw new InvalidOperationException(string.Format("Database '{0}' does not exist.", name));
            }
            // master is an empty in-memory database for each session, so what is created in master
            // is not seen by other sessions and is lost when the session ends.
            string source = name.Equals("master", StringComparison.OrdinalIgnoreCase) ? ":memory:" : server.DatabaseFile(name);
            conn = new SQLiteConnection(string.Format("Data Source={0};FailIfMissing=True;Pooling=False;Flags=GetAllAsText", source));
            conn.Open();
            using (SQLiteCommand command = new SQLiteCommand(
                "create temp table sysdatabases(name text);" +
                "create temp view sysobjects as select name, case type when 'table' then 'U' else 'V' end as xtype from main.sqlite_master where type in ('table', 'view');", conn))
            {
                command.ExecuteNonQuery();
            }
            connections[name] = conn;
            return conn;
        }

        /// <summary>Splits a batch on ';' outside quotes.</summary>
        private static List<string> Split(string text)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            foreach (char c in text)
            {
                if (quote != '\0')
                {
                    quote = c == quote ? '\0' : quote;
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == ';')
                {
                    statements.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            statements.Add(current.ToString());
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        private static byte[] Error(int number, byte severity, string text)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(body);
            bw.Write(number);
            bw.Write((byte)1);
            bw.Write(severity);
            bw.Write((ushort)text.Length);
            bw.Write(Encoding.Unicode.GetBytes(text));
            WriteBVarchar(bw, "127.0.0.1");
            WriteBVarchar(bw, string.Empty);
            bw.Write(1);
            return Token(0xAA, body.ToArray());
        }

        private static byte[] Done(byte token, ushort status, ushort command, long rows)
        {
            return Concat(new[] { token }, BitConverter.GetBytes(status), BitConverter.GetBytes(command), BitConverter.GetBytes(rows));
        }

        /// <summary>A token with a two-byte length before its body.</summary>
        private static byte[] Token(byte token, byte[] body)
        {
            return Concat(new[] { token }, BitConverter.GetBytes((ushort)body.Length), body);
        }

        private static byte[] BVarchar(string text)
        {
            return Concat(new[] { (byte)text.Length }, Encoding.Unicode.GetBytes(text));
        }

        private static void WriteBVarchar(BinaryWriter bw, string text)
        {
            bw.Write(BVarchar(text));
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
