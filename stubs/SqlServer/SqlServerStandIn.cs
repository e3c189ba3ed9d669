// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 server (MS-TDS) on a loopback
// TCP port, written for what SqlServerHelper's calls need. It hands each statement to SQLite through
// Mono.Data.Sqlite and sends the results back; each database is one SQLite file in the data folder,
// made when first opened. It takes any SQL login: sign-in is not rebuilt. It also answers the SQL
// Server Browser query on UDP 127.0.0.1:1434 (MC-SQLR). Start it by hand with
//   mono SqlServerStandIn.exe PORT DATAFOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs
{
    public class SqlServerStandIn
    {
        readonly TcpListener listener;
        readonly string dataFolder;

        public SqlServerStandIn(int port, string dataFolder)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.dataFolder = dataFolder;
        }

        public static void Main(string[] args)
        {
            new SqlServerStandIn(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0] + ", data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(dataFolder);
            listener.Start();
            Browser(((IPEndPoint)listener.LocalEndpoint).Port);
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Background(() => new Session(client, dataFolder).Run());
                }
            });
        }

        // The SQL Server Browser service (MC-SQLR) on UDP 127.0.0.1:1434: CLNT_BCAST_EX and CLNT_UCAST_EX
        // are answered with an SVR_RESP that names this host, its instance MSSQLSERVER and its TCP port.
        static void Browser(int port)
        {
            UdpClient udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Loopback, 1434));
            byte[] data = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;MSSQLSERVER;IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
            byte[] response = new byte[] { 0x05, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
            Background(() =>
            {
                while (true)
                {
                    IPEndPoint client = null;
                    byte[] request = udp.Receive(ref client);
                    if (request.Length > 0 && (request[0] == 0x02 || request[0] == 0x03)) udp.Send(response, response.Length, client);
                }
            });
        }

        static void Background(ThreadStart run)
        {
            new Thread(run) { IsBackground = true }.Start();
        }
    }

    // One client connection: reads its requests and answers them with token streams.
    class Session
    {
        static readonly string[] Systems = { "master", "tempdb", "model", "msdb" };
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
        const byte DONE = 0xFD, DONEPROC = 0xFE;

        // The SQLite connection of the session on this thread, for the catalog functions.
        [ThreadStatic] internal static SqliteConnection Db;

        static Session()
        {
            SqliteFunction.RegisterFunction(typeof(ObjectName));
            SqliteFunction.RegisterFunction(typeof(ObjectId));
            SqliteFunction.RegisterFunction(typeof(ObjectProperty));
        }

        readonly TcpClient client;
        readonly NetworkStream net;
        readonly string dataFolder;
        int packetSize = 4096;
        long transaction;

        public Session(TcpClient client, string dataFolder)
        {
            this.client = client;
            net = client.GetStream();
            this.dataFolder = dataFolder;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] request;
                while ((request = Read(out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    if (type == 0x12) Prelogin(w);
                    else if (type == 0x10) Login(w, request);
                    else if (type == 0x01) Execute(w, Encoding.Unicode.GetString(request, Headers(request), request.Length - Headers(request)), null, DONE);
                    else if (type == 0x03) Rpc(w, request);
                    else if (type == 0x0E) Transaction(w, request);
                    Send(reply.ToArray());
                }
            }
            catch (Exception) { }   // the client sees the connection end
            finally
            {
                if (Db != null) Db.Dispose();
                client.Close();
            }
        }

        // A message is one or more packets; the last has the EOM bit in its status.
        byte[] Read(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!Fill(header)) { type = 0; return null; }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(body)) { type = 0; return null; }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        bool Fill(byte[] buffer)
        {
            for (int n = 0, got; n < buffer.Length; n += got)
                if ((got = net.Read(buffer, n, buffer.Length - n)) == 0) return false;
            return true;
        }

        // Replies are tabular results (type 4), split into packets of the negotiated size.
        void Send(byte[] tokens)
        {
            int offset = 0;
            for (byte id = 1; ; id++)
            {
                int n = Math.Min(packetSize - 8, tokens.Length - offset);
                bool last = offset + n == tokens.Length;
                net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id, 0 }, 0, 8);
                net.Write(tokens, offset, n);
                offset += n;
                if (last) return;
            }
        }

        // The length of the ALL_HEADERS block that starts SQL batch, RPC and transaction requests.
        static int Headers(byte[] request)
        {
            return BitConverter.ToInt32(request, 0);
        }

        static void Prelogin(BinaryWriter w)
        {
            // Options VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT and MARS, then their data.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(tokens[i]);
                w.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options) w.Write(option);
        }

        void Login(BinaryWriter w, byte[] login)
        {
            packetSize = BitConverter.ToInt32(login, 8);
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            if (database == "") database = "master";
            Open(database);

            string name = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + name.Length * 2));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            w.Write(BVarChar(name));
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            EnvChange(w, 1, BVarChar(database), BVarChar("master"));
            EnvChange(w, 4, BVarChar(packetSize.ToString()), BVarChar(packetSize.ToString()));
            EnvChange(w, 7, BVarByte(Collation), BVarByte(new byte[0]));
            Done(w, DONE, 0, 0, 0);
        }

        // Opens the database's file and gives the session the catalog that SQL Server's own SQL reads.
        void Open(string database)
        {
            Db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, database + ".db"));
            Db.Open();
            Scalar("CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, (CASE type WHEN 'table' THEN 'U' ELSE 'V' END) COLLATE NOCASE AS xtype"
                + " FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%'", null);
            Scalar("CREATE TEMP VIEW syscolumns AS SELECT o.id, c.name FROM sysobjects o JOIN pragma_table_info(o.name) c", null);
            Scalar("CREATE TEMP TABLE sysdatabases (name)", null);
            foreach (string name in Directory.GetFiles(dataFolder, "*.db").Select(Path.GetFileNameWithoutExtension).Union(Systems))
                Scalar("INSERT INTO sysdatabases VALUES (@value)", name);
        }

        // Runs SQL of the stand-in's own on this session's database, with at most one value.
        internal static object Scalar(string sql, object value)
        {
            using (SqliteCommand command = new SqliteCommand(sql, Db))
            {
                if (value != null) command.Parameters.AddWithValue("@value", value);
                return command.ExecuteScalar();
            }
        }

        // RPC: sp_executesql, as SqlClient sends a command with parameters: the statement, the
        // parameters' declarations, then the parameters; all of them nvarchar.
        void Rpc(BinaryWriter w, byte[] request)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(request), Encoding.Unicode);
            r.ReadBytes(Headers(request));
            ushort procedure = r.ReadUInt16();
            if (procedure == 0xFFFF) r.ReadUInt16(); else r.ReadBytes(procedure * 2);
            r.ReadUInt16();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < request.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                if (r.ReadByte() != 0xE7) throw new NotSupportedException("only nvarchar parameters");
                ushort max = r.ReadUInt16();
                r.ReadBytes(5);
                parameters.Add(new KeyValuePair<string, object>(name, max == 0xFFFF ? ReadPlp(r) : ReadNVarChar(r)));
            }
            Execute(w, (string)parameters[0].Value, parameters.Skip(2), DONEPROC);
        }

        static object ReadNVarChar(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
        }

        static object ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
            MemoryStream text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0; ) text.Write(r.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        // Transaction manager requests: begin, commit and rollback, with their ENVCHANGE descriptors.
        void Transaction(BinaryWriter w, byte[] request)
        {
            ushort kind = BitConverter.ToUInt16(request, Headers(request));
            byte[] descriptor = BVarByte(BitConverter.GetBytes(transaction));
            if (kind == 5)
            {
                Scalar("BEGIN", null);
                EnvChange(w, 8, BVarByte(BitConverter.GetBytes(++transaction)), BVarByte(new byte[0]));
            }
            else if (kind == 7 || kind == 8)
            {
                Scalar(kind == 7 ? "COMMIT" : "ROLLBACK", null);
                EnvChange(w, (byte)(kind == 7 ? 9 : 10), BVarByte(new byte[0]), descriptor);
            }
            Done(w, DONE, 0, 0, 0);
        }

        // Runs a batch: each result set goes back as COLMETADATA and ROW tokens, then the rows
        // that the batch changed; a SQLite error goes back as an ERROR token.
        void Execute(BinaryWriter w, string sql, IEnumerable<KeyValuePair<string, object>> parameters, byte done)
        {
            // A name written db..name is read from the catalog of this session.
            using (SqliteCommand command = new SqliteCommand(Regex.Replace(sql, @"\w+\.\.(\w+)", "$1"), Db))
            {
                foreach (KeyValuePair<string, object> parameter in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                try
                {
                    // The reader's RecordsAffected repeats an earlier count after DDL; total_changes doesn't.
                    long changes = (long)Scalar("SELECT total_changes()", null);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) Result(w, reader);
                        } while (reader.NextResult());
                    }
                    Done(w, done, 0x10, 0, (long)Scalar("SELECT total_changes()", null) - changes);
                }
                catch (SqliteException e)
                {
                    string message = e.Message;
                    w.Write((byte)0xAA);
                    w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((ushort)message.Length);
                    w.Write(Encoding.Unicode.GetBytes(message));
                    w.Write(new byte[] { 0, 0 });
                    w.Write(1);
                    Done(w, done, 0x02, 0, 0);
                }
            }
        }

        // int, bigint and float columns go as INTN and FLTN; everything else as nvarchar.
        static void Result(BinaryWriter w, SqliteDataReader reader)
        {
            int columns = reader.FieldCount;
            Type[] types = new Type[columns];
            w.Write((byte)0x81);
            w.Write((ushort)columns);
            for (int i = 0; i < columns; i++)
            {
                types[i] = reader.GetFieldType(i);
                w.Write(0);
                w.Write((ushort)0x0001);
                if (types[i] == typeof(int) || types[i] == typeof(long)) w.Write(new byte[] { 0x26, (byte)(types[i] == typeof(int) ? 4 : 8) });
                else if (types[i] == typeof(double)) w.Write(new byte[] { 0x6D, 8 });
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                w.Write(BVarChar(reader.GetName(i)));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns; i++)
                {
                    object value = reader.GetValue(i);
                    bool isNull = value is DBNull;
                    if (types[i] == typeof(int)) { w.Write((byte)(isNull ? 0 : 4)); if (!isNull) w.Write(Convert.ToInt32(value)); }
                    else if (types[i] == typeof(long)) { w.Write((byte)(isNull ? 0 : 8)); if (!isNull) w.Write(Convert.ToInt64(value)); }
                    else if (types[i] == typeof(double)) { w.Write((byte)(isNull ? 0 : 8)); if (!isNull) w.Write(Convert.ToDouble(value)); }
                    else if (isNull) w.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, DONE, 0x11, 0xC1, rows);
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static byte[] BVarChar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        static byte[] BVarByte(byte[] data)
        {
            return new[] { (byte)data.Length }.Concat(data).ToArray();
        }
    }

    // The catalog functions of SQL Server that SqlServerHelper's SQL calls, over SQLite's schema.
    [SqliteFunction(Name = "object_name", Arguments = 1, FuncType = FunctionType.Scalar)]
    class ObjectName : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return Session.Scalar("SELECT name FROM sysobjects WHERE id = @value", args[0]);
        }
    }

    [SqliteFunction(Name = "object_id", Arguments = 1, FuncType = FunctionType.Scalar)]
    class ObjectId : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return Session.Scalar("SELECT id FROM sysobjects WHERE name = @value COLLATE NOCASE", args[0]);
        }
    }

    // Every object in a stand-in database is the user's own, so IsMSShipped is 0.
    [SqliteFunction(Name = "objectproperty", Arguments = 2, FuncType = FunctionType.Scalar)]
    class ObjectProperty : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return string.Equals(args[1] as string, "IsMSShipped", StringComparison.OrdinalIgnoreCase) ? (object)0 : null;
        }
    }
}
