// Stand-in for ServiceStack.Redis (not served by NuGet): only the RedisNativeClient members that
// Phoenix.RedisConnectors calls, speaking the Redis protocol (RESP) to a redis-server over TCP.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ServiceStack.Redis
{
    public class RedisNativeClient : IDisposable
    {
        readonly TcpClient _client;
        readonly BufferedStream _stream;

        public RedisNativeClient(string host, int port)
        {
            // ServiceStack.Redis opens the connection on the first command, but this client
            // connects here, so an unreachable server already fails in the constructor.
            _client = new TcpClient(host, port);
            _stream = new BufferedStream(_client.GetStream());
        }

        public int ReceiveTimeout
        {
            get { return _client.ReceiveTimeout; }
            set { _client.ReceiveTimeout = value; }
        }

        public int SendTimeout
        {
            get { return _client.SendTimeout; }
            set { _client.SendTimeout = value; }
        }

        public bool HadExceptions { get; private set; }

        public bool IsSocketConnected()
        {
            var socket = _client.Client;
            return socket != null && socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
        }

        public long RPush(string listId, byte[] value)
        {
            return (long)Call("RPUSH", listId, value);
        }

        /// <summary>Waits up to timeOutSecs (0: without end) for an item: [listId, value], or null.</summary>
        public byte[][] BRPop(string listId, int timeOutSecs)
        {
            var reply = Call("BRPOP", listId, timeOutSecs.ToString()) as object[];
            return reply == null ? null : Array.ConvertAll(reply, item => (byte[])item);
        }

        public long Del(string key)
        {
            return (long)Call("DEL", key);
        }

        object Call(params object[] args)
        {
            try
            {
                Write("*" + args.Length);
                foreach (var arg in args)
                {
                    var bytes = arg as byte[] ?? Encoding.UTF8.GetBytes((string)arg);
                    Write("$" + bytes.Length);
                    _stream.Write(bytes, 0, bytes.Length);
                    Write("");
                }
                _stream.Flush();
                return Read();
            }
            catch
            {
                HadExceptions = true;
                throw;
            }
        }

        void Write(string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            _stream.Write(bytes, 0, bytes.Length);
        }

        object Read()
        {
            var line = ReadLine();
            var rest = line.Substring(1);
            switch (line[0])
            {
                case '+':
                    return rest;
                case '-':
                    // An error reply from the server becomes an InvalidOperationException holding
                    // the server's text, where ServiceStack.Redis throws its own
                    // RedisResponseException.
                    throw new InvalidOperationException(rest);
                case ':':
                    return long.Parse(rest);
                case '$':
                    var length = int.Parse(rest);
                    if (length < 0) return null;
                    var data = new byte[length + 2];
                    for (var read = 0; read < data.Length; )
                    {
                        var count = _stream.Read(data, read, data.Length - read);
                        if (count == 0) throw new IOException("Connection closed");
                        read += count;
                    }
                    Array.Resize(ref data, length);
                    return data;
                case '*':
                    var items = int.Parse(rest);
                    if (items < 0) return null;
                    var array = new object[items];
                    for (var i = 0; i < items; i++)
                        array[i] = Read();
                    return array;
            }
            throw new InvalidDataException("Unexpected reply: " + line);
        }

        string ReadLine()
        {
            var sb = new StringBuilder();
            int c;
            while ((c = _stream.ReadByte()) != '\n')
            {
                if (c < 0) throw new IOException("Connection closed");
                if (c != '\r') sb.Append((char)c);
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
