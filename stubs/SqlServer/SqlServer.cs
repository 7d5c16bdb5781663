// STAND-IN for SQL Server, written for this project; it is not SQL Server. It speaks the part of TDS
// (MS-TDS) that Mono's System.Data.SqlClient uses: PRELOGIN (no encryption), LOGIN7 (any login is
// accepted) and RPC calls to sp_executesql with int and nvarchar parameters. Each statement runs, with
// its parameters as they are, in a SQLite file through Mono.Data.Sqlite; a new file gets its tables
// from the schema file. It listens on 127.0.0.1 and answers the SQL Server Browser look-up of a
// named instance on UDP 1434 with its TCP port.
//   mono SqlServer.exe PORT DATABASE.sqlite SCHEMA.sql
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class Server
    {
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its flags, then the sort id.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const int PacketSize = 4096;

        readonly TcpListener listener;
        readonly string database;
        readonly List<IDisposable> open = new List<IDisposable>();

        public Server(int port, string database, string schema)
        {
            this.database = database;
            if (!File.Exists(database))
                using (var conn = Connect())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = File.ReadAllText(schema);
                    cmd.ExecuteNonQuery();
                }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            server.AnswerBrowser();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + " and UDP 1434, database " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        SqliteConnection Connect()
        {
            var conn = new SqliteConnection("Data Source=" + database);
            conn.Open();
            return conn;
        }

        public void Start()
        {
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (open) open.Add(client);
                    Background(() => Serve(client));
                }
            });
        }

        public void Stop()
        {
            listener.Stop();
            lock (open) open.ForEach(o => o.Dispose());
        }

        // SQL Server Browser: a CLNT_UCAST_INST request (0x04, instance name) gets an SVR_RESP with this TCP port.
        public void AnswerBrowser()
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            lock (open) open.Add(udp);
            Background(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = udp.Receive(ref from);
                    if (request.Length == 0 || request[0] != 0x04) continue;
                    string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;" + instance +
                        ";IsClustered;No;Version;12.0.2000.8;tcp;" + Port + ";;");
                    byte[] answer = new byte[] { 0x05, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
                    udp.Send(answer, answer.Length, from);
                }
            });
        }

        static void Background(ThreadStart work)
        {
            new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        // One client connection: its messages are answered in turn until it goes away.
        void Serve(TcpClient client)
        {
            using (client)
            using (SqliteConnection conn = Connect())
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = Receive(stream, out type)) != null)
                {
                    if (type == 0x12) Send(stream, PreLoginAnswer());
                    else if (type == 0x10) Send(stream, LoginAnswer());
                    else if (type == 0x03) Send(stream, Execute(conn, message));
                    else break;
                }
            }
        }

        // A message is one or more packets, each with an 8-byte header; the last has the EOM status bit.
        static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            byte[] header;
            type = 0;
            do
            {
                header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                byte[] body = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return null;
            return buffer;
        }

        // A reply goes as tabular-result packets (type 0x04) no larger than the client's login packet size.
        static void Send(Stream stream, byte[] message)
        {
            int packetId = 1;
            for (int offset = 0; offset == 0 || offset < message.Length; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packetId++, 0 }, 0, 8);
                stream.Write(message, offset, length);
            }
        }

        // Options VERSION, ENCRYPTION (2: not supported), INSTOPT (0: instance matches) and MARS (0: off).
        static byte[] PreLoginAnswer()
        {
            return new byte[]
            {
                0x00, 0, 21, 0, 6,  0x01, 0, 27, 0, 1,  0x02, 0, 28, 0, 1,  0x04, 0, 29, 0, 1,  0xFF,
                12, 0, 0x07, 0xD0, 0, 0,  0x02,  0x00,  0x00
            };
        }

        static byte[] LoginAnswer()
        {
            var w = new BinaryWriter(new MemoryStream());
            // ENVCHANGE 7: the collation that the client puts on its string parameters.
            w.Write((byte)0xE3); w.Write((ushort)(3 + Collation.Length)); w.Write((byte)7);
            w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0);
            // LOGINACK: interface SQL_TSQL, TDS 7.4 (in network order), the server's name and version.
            byte[] name = Encoding.Unicode.GetBytes("SqlServer stand-in");
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + name.Length + 4)); w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(name.Length / 2)); w.Write(name);
            w.Write(new byte[] { 12, 0, 0x07, 0xD0 });
            Done(w, 0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        // RPC: ALL_HEADERS, the procedure (sp_executesql by its id), option flags, then the parameters:
        // the statement, its declarations, and the values that it names.
        static byte[] Execute(SqliteConnection conn, byte[] message)
        {
            var w = new BinaryWriter(new MemoryStream());
            try
            {
                var r = new BinaryReader(new MemoryStream(message));
                r.ReadBytes(r.ReadInt32() - 4);
                if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
                    throw new NotSupportedException("Only sp_executesql (procedure id 10) is served.");
                r.ReadUInt16();
                var values = new List<KeyValuePair<string, object>>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte();
                    values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
                }
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = (string)values[0].Value;
                    foreach (var value in values.Skip(2))
                        cmd.Parameters.AddWithValue(value.Key, value.Value);
                    var rows = new List<object[]>();
                    string[] columns;
                    int affected;
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                        while (reader.Read())
                        {
                            var row = new object[columns.Length];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        reader.Close();
                        affected = reader.RecordsAffected;
                    }
                    if (columns.Length > 0)
                        WriteResults(w, columns, rows);
                    Done(w, 0x10, columns.Length > 0 ? rows.Count : Math.Max(affected, 0));
                }
            }
            catch (Exception ex)
            {
                w = new BinaryWriter(new MemoryStream());
                Error(w, ex.Message);
                Done(w, 0x02, 0);
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        // TYPE_INFO and value of an int (INTN 0x26, 4 bytes) or NVARCHAR (0xE7) parameter, never null as SalvarDados sends them.
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x26)
            {
                r.ReadBytes(2);
                return r.ReadInt32();
            }
            if (type == 0xE7)
            {
                r.ReadBytes(2 + Collation.Length);
                return Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()));
            }
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served.");
        }

        // COLMETADATA, then a ROW each: a column of whole numbers only goes as a 4-byte INTN, any other as NVARCHAR.
        static void WriteResults(BinaryWriter w, string[] columns, List<object[]> rows)
        {
            bool[] whole = columns.Select((c, i) => rows.Any(row => !(row[i] is DBNull))
                && rows.All(row => row[i] is DBNull || row[i] is long || row[i] is int)).ToArray();
            w.Write((byte)0x81); w.Write((ushort)columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                w.Write(0); w.Write((ushort)0x0001);
                if (whole[i]) { w.Write((byte)0x26); w.Write((byte)4); }
                else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                w.Write((byte)columns[i].Length); w.Write(Encoding.Unicode.GetBytes(columns[i]));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Length; i++)
                {
                    if (whole[i] && row[i] is DBNull) w.Write((byte)0);
                    else if (whole[i]) { w.Write((byte)4); w.Write(Convert.ToInt32(row[i])); }
                    else if (row[i] is DBNull) w.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                        w.Write((ushort)text.Length); w.Write(text);
                    }
                }
            }
        }

        // ERROR: number, state, class 16 (so that the client throws), the text, no server or procedure name, line 1.
        static void Error(BinaryWriter w, string text)
        {
            byte[] message = Encoding.Unicode.GetBytes(text);
            w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)text.Length); w.Write(message);
            w.Write((byte)0); w.Write((byte)0); w.Write(1);
        }

        static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD); w.Write(status); w.Write((ushort)0); w.Write(count);
        }
    }
}
