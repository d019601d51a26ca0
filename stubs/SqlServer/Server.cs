// Stand-in for SQL Server (no SQL Server runs here and no package serves one): a TDS listener on a
// loopback port that accepts any SQL login and answers SqlClient as far as Phoenix.DataAccess needs:
// PRELOGIN (no encryption), LOGIN7, SQL batches, RPC (sp_executesql and procedures by name),
// transaction requests and attention. The SQL itself runs on SQLite (see Engine).
// Run: mono SqlServer.exe PORT DBFILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class Server : IDisposable
    {
        readonly TcpListener _listener;
        readonly string _databaseFile;
        readonly Dictionary<string, Procedure> _procedures = new Dictionary<string, Procedure>();
        readonly List<TcpClient> _clients = new List<TcpClient>();

        public Server(int port, string databaseFile)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _databaseFile = Path.GetFullPath(databaseFile);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => new Session(client.GetStream(), new Engine(_databaseFile, _procedures)).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(client => client.Close());
        }

        static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    class Session
    {
        const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login = 0x10, TransactionManager = 0x0E, PreLogin = 0x12;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly Stream _stream;
        readonly Engine _engine;
        int _packetSize = 4096;
        long _transaction;
        bool _inTransaction;

        public Session(Stream stream, Engine engine)
        {
            _stream = stream;
            _engine = engine;
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = Receive(out type, out status)) != null)
                {
                    // a pooled connection's reset rolls back what its last user left open
                    if ((status & 0x08) != 0 && _inTransaction)
                        Transaction(8, new BinaryWriter(new MemoryStream()));
                    var output = new BinaryWriter(new MemoryStream());
                    Handle(type, new BinaryReader(new MemoryStream(message)), output);
                    Send(((MemoryStream)output.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                _engine.Dispose();
            }
        }

        byte[] Receive(out byte type, out byte status)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            do
            {
                if (!Fill(header)) return null;
                if (message.Length == 0) status = header[1];
                type = header[0];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(payload)) return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        bool Fill(byte[] buffer)
        {
            for (var read = 0; read < buffer.Length; )
            {
                var count = _stream.Read(buffer, read, buffer.Length - read);
                if (count == 0) return false;
                read += count;
            }
            return true;
        }

        /// <summary>Sends a reply in packets of the negotiated size.</summary>
        void Send(byte[] message)
        {
            var room = _packetSize - 8;
            for (var offset = 0; offset == 0 || offset < message.Length; offset += room)
            {
                var length = Math.Min(room, message.Length - offset);
                var last = offset + length >= message.Length;
                _stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
                _stream.Write(message, offset, length);
            }
            _stream.Flush();
        }

        void Handle(byte type, BinaryReader input, BinaryWriter output)
        {
            switch (type)
            {
                // Encryption is answered as not supported, so clients must connect with
                // Encrypt=false; SQL Server itself can encrypt the connection.
                case PreLogin:
                    // VERSION, ENCRYPTION (not supported), INSTOPT, MARS
                    output.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02, 0, 0 });
                    break;
                case Login:
                    // The user name and password are never read, so every login succeeds, unlike
                    // SQL Server, which checks them.
                    input.ReadBytes(8);
                    _packetSize = input.ReadInt32();
                    // The session always reports the database master, whatever the login asked
                    // for.
                    EnvChange(output, 1, Chars("master"), Chars("master"));
                    EnvChange(output, 7, Bytes(Collation), Bytes(new byte[0]));
                    EnvChange(output, 4, Chars(_packetSize.ToString()), Chars("4096"));
                    var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
                    output.Write((byte)0xAD);
                    output.Write((ushort)(10 + name.Length));
                    output.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                    output.Write(name);
                    output.Write(new byte[] { 16, 0, 0, 0 });
                    Done(output, 0xFD, 0, 0, 0);
                    break;
                case Batch:
                    SkipHeaders(input);
                    var sql = Encoding.Unicode.GetString(input.ReadBytes((int)(input.BaseStream.Length - input.BaseStream.Position)));
                    Results(output, () => _engine.Execute(sql, new Dictionary<string, object>()), 0xFD);
                    break;
                case Rpc:
                    SkipHeaders(input);
                    var nameLength = input.ReadUInt16();
                    var procedure = nameLength == 0xFFFF ? (input.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(input.ReadBytes(nameLength * 2));
                    input.ReadUInt16();
                    var parameters = new List<KeyValuePair<string, object>>();
                    string missing = null;
                    while (input.BaseStream.Position < input.BaseStream.Length)
                    {
                        var parameter = Encoding.Unicode.GetString(input.ReadBytes(input.ReadByte() * 2));
                        // sent as DEFAULT (SqlClient's null value): no parameter here declares a default
                        if ((input.ReadByte() & 0x02) != 0) missing = missing ?? parameter;
                        parameters.Add(new KeyValuePair<string, object>(parameter, ReadValue(input)));
                    }
                    if (missing != null)
                        Results(output, () => { throw new InvalidOperationException(string.Format("The query expects the parameter '{0}', which was not supplied.", missing)); }, 0xFE);
                    else if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                        Results(output, () => _engine.Execute((string)parameters[0].Value, parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value)), 0xFE);
                    else
                        Results(output, () => _engine.Call(procedure, parameters.ToDictionary(p => p.Key, p => p.Value)), 0xFE);
                    break;
                case TransactionManager:
                    SkipHeaders(input);
                    Transaction(input.ReadUInt16(), output);
                    break;
                case Attention:
                    // Attention only gets its acknowledgement, since messages are handled one at a
                    // time and the previous request has already been answered in full. SQL Server
                    // instead cancels a request that is still running.
                    Done(output, 0xFD, DoneAttention, 0, 0);
                    break;
            }
        }

        /// <summary>Begins (5), commits (7) or rolls back (8) the transaction.</summary>
        void Transaction(ushort request, BinaryWriter output)
        {
            var descriptor = BitConverter.GetBytes(_transaction);
            _inTransaction = request == 5;
            if (request == 5)
            {
                _engine.Execute("BEGIN");
                descriptor = BitConverter.GetBytes(++_transaction);
                EnvChange(output, 8, Bytes(descriptor), Bytes(new byte[0]));
            }
            else
            {
                _engine.Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                EnvChange(output, (byte)(request == 7 ? 9 : 10), Bytes(new byte[0]), Bytes(descriptor));
            }
            Done(output, 0xFD, 0, 0, 0);
        }

        static void SkipHeaders(BinaryReader input)
        {
            input.ReadBytes(input.ReadInt32() - 4);
        }

        /// <summary>Writes each statement's result; an error ends the batch with an ERROR token.</summary>
        void Results(BinaryWriter output, Func<IEnumerable<Result>> run, byte done)
        {
            var inner = done == 0xFE ? (byte)0xFF : done;
            try
            {
                foreach (var result in run())
                {
                    if (result.Names != null)
                        Rows(output, result);
                    var command = Array.IndexOf(new[] { "SELECT", "INSERT", "DELETE", "UPDATE" }, result.Command);
                    Done(output, inner, (ushort)(DoneMore | (command >= 0 ? DoneCount : 0)), command >= 0 ? new ushort[] { 0xC1, 0xC3, 0xC4, 0xC5 }[command] : (ushort)0, result.Count);
                }
                Done(output, done, 0, 0, 0);
            }
            catch (Exception ex)
            {
                var message = Encoding.Unicode.GetBytes(ex.Message);
                var server = Encoding.Unicode.GetBytes("SqlServer");
                output.Write((byte)0xAA);
                output.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
                // Every error carries number 50000, class 16 and state 1 with the exception's
                // message, so SqlException.Number never shows SQL Server's own error numbers.
                output.Write(50000);
                output.Write(new byte[] { 1, 16 });
                output.Write((ushort)(message.Length / 2));
                output.Write(message);
                output.Write((byte)(server.Length / 2));
                output.Write(server);
                output.Write((byte)0);
                output.Write(1);
                Done(output, done, DoneError, 0, 0);
            }
        }

        static void Rows(BinaryWriter output, Result result)
        {
            output.Write((byte)0x81);
            output.Write((ushort)result.Names.Length);
            for (var i = 0; i < result.Names.Length; i++)
            {
                output.Write(0);
                output.Write((ushort)0x0001);
                switch (result.Types[i])
                {
                    case ColumnType.Int: output.Write(new byte[] { 0x26, 4 }); break;
                    case ColumnType.BigInt: output.Write(new byte[] { 0x26, 8 }); break;
                    case ColumnType.Float: output.Write(new byte[] { 0x6D, 8 }); break;
                    case ColumnType.Bit: output.Write(new byte[] { 0x68, 1 }); break;
                    // Any other column type, dates included, is described as NVARCHAR and sent as
                    // text, where SQL Server sends the column's own type.
                    default:
                        output.Write((byte)0xE7);
                        output.Write((ushort)8000);
                        output.Write(Collation);
                        break;
                }
                output.Write(Chars(result.Names[i]));
            }
            foreach (var row in result.Rows)
            {
                output.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    var value = row[i];
                    if (result.Types[i] == ColumnType.NVarChar)
                    {
                        var text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        output.Write((ushort)(text == null ? 0xFFFF : text.Length));
                        if (text != null) output.Write(text);
                    }
                    else if (value == null) output.Write((byte)0);
                    else if (result.Types[i] == ColumnType.Int) { output.Write((byte)4); output.Write(Convert.ToInt32(value)); }
                    else if (result.Types[i] == ColumnType.BigInt) { output.Write((byte)8); output.Write(Convert.ToInt64(value)); }
                    else if (result.Types[i] == ColumnType.Float) { output.Write((byte)8); output.Write(Convert.ToDouble(value)); }
                    else { output.Write((byte)1); output.Write(Convert.ToBoolean(value)); }
                }
            }
        }

        static void Done(BinaryWriter output, byte token, ushort status, ushort command, long count)
        {
            output.Write(token);
            output.Write(status);
            output.Write(command);
            output.Write(count);
        }

        static void EnvChange(BinaryWriter output, byte type, byte[] value, byte[] old)
        {
            output.Write((byte)0xE3);
            output.Write((ushort)(1 + value.Length + old.Length));
            output.Write(type);
            output.Write(value);
            output.Write(old);
        }

        /// <summary>B_VARCHAR: a length in characters, then UTF-16.</summary>
        static byte[] Chars(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        /// <summary>B_VARBYTE: a length in bytes, then the bytes.</summary>
        static byte[] Bytes(byte[] bytes)
        {
            return new[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        /// <summary>Reads a parameter's TYPE_INFO and value, as SqlClient sends them.</summary>
        static object ReadValue(BinaryReader input)
        {
            var type = input.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMEN
                case 0x24: // GUID
                    input.ReadByte();
                    var bytes = input.ReadBytes(input.ReadByte());
                    if (bytes.Length == 0) return null;
                    if (type == 0x68) return bytes[0] != 0;
                    if (type == 0x24) return new Guid(bytes).ToString();
                    if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    if (type == 0x6D) return bytes.Length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                    return bytes.Length == 1 ? bytes[0] : bytes.Length == 2 ? BitConverter.ToInt16(bytes, 0) : bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : (object)BitConverter.ToInt64(bytes, 0);
                case 0xE7: // NVARCHAR
                    var max = input.ReadUInt16();
                    input.ReadBytes(5);
                    if (max != 0xFFFF)
                    {
                        var length = input.ReadUInt16();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(input.ReadBytes(length));
                    }
                    if (input.ReadUInt64() == ulong.MaxValue) return null;
                    var text = new MemoryStream();
                    for (var chunk = input.ReadInt32(); chunk > 0; chunk = input.ReadInt32())
                        text.Write(input.ReadBytes(chunk), 0, chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                case 0x63: // NTEXT
                    input.ReadBytes(4 + 5);
                    var size = input.ReadInt32();
                    return size < 0 ? null : Encoding.Unicode.GetString(input.ReadBytes(size));
            }
            throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported", type));
        }
    }
}
