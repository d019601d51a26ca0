// Stand-in for clrzmq (namespace ZeroMQ, not served by NuGet): only the members that
// Phoenix.ZeroMQConnectors calls, handing the messaging to NetMQ (pure managed ZeroMQ).
using System;
using System.Collections.Generic;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;

namespace ZeroMQ
{
    public enum SocketType { PUB, SUB, REQ, REP }

    public enum SendStatus { Sent, Incomplete, Interrupted }

    public enum ReceiveStatus { None, Received, Interrupted, TryAgain }

    public class ZmqSocketException : Exception
    {
        public ZmqSocketException(int errorCode, string message) : base(message + " (" + errorCode + ")")
        {
        }
    }

    public class ZmqContext : IDisposable
    {
        static int _lastHandle;
        readonly List<ZmqSocket> _sockets = new List<ZmqSocket>();
        /// <summary>
        /// ContextHandle is only a counter in this stub, not a native libzmq context as in clrzmq,
        /// and it becomes zero once the context is terminated.
        /// </summary>
        IntPtr _handle = new IntPtr(Interlocked.Increment(ref _lastHandle));

        public static ZmqContext Create()
        {
            return new ZmqContext();
        }

        /// <summary>
        /// ThreadPoolSize is stored and never used in this stub, whereas clrzmq passes it to libzmq
        /// as the number of I/O threads.
        /// </summary>
        public int ThreadPoolSize { get; set; }

        public IntPtr ContextHandle { get { return _handle; } }

        public ZmqSocket CreateSocket(SocketType socketType)
        {
            if (_handle == IntPtr.Zero) throw new ObjectDisposedException("ZmqContext");
            var socket = new ZmqSocket(socketType);
            lock (_sockets) _sockets.Add(socket);
            return socket;
        }

        /// <summary>Ends the context: its sockets close and their waiting receives end with an exception.</summary>
        public void Terminate()
        {
            // Terminate closes the context's sockets itself, whereas libzmq's zmq_term blocks
            // until every socket has been closed by its owner.
            _handle = IntPtr.Zero;
            lock (_sockets)
            {
                _sockets.ForEach(socket => socket.Dispose());
                _sockets.Clear();
            }
        }

        public void Dispose()
        {
            Terminate();
        }
    }

    public class ZmqSocket : IDisposable
    {
        const int ETERM = 156384765;
        static readonly TimeSpan Slice = TimeSpan.FromMilliseconds(100);
        readonly NetMQSocket _socket;
        readonly object _sync = new object();
        volatile bool _disposed;

        internal ZmqSocket(SocketType socketType)
        {
            switch (socketType)
            {
                case SocketType.PUB: _socket = new PublisherSocket(); break;
                case SocketType.SUB: _socket = new SubscriberSocket(); break;
                case SocketType.REQ: _socket = new RequestSocket(); break;
                default: _socket = new ResponseSocket(); break;
            }
        }

        public TimeSpan Linger
        {
            get { return _socket.Options.Linger; }
            set { _socket.Options.Linger = value; }
        }

        public ReceiveStatus ReceiveStatus { get; private set; }

        public void Bind(string endpoint)
        {
            lock (_sync) _socket.Bind(endpoint);
        }

        public void Connect(string endpoint)
        {
            lock (_sync) _socket.Connect(endpoint);
        }

        public void Subscribe(byte[] prefix)
        {
            lock (_sync) ((SubscriberSocket)_socket).Subscribe(prefix);
        }

        public SendStatus Send(byte[] buffer)
        {
            lock (_sync)
            {
                ThrowIfDisposed();
                _socket.SendFrame(buffer);
                return SendStatus.Sent;
            }
        }

        /// <summary>
        /// Waits up to timeout (TimeSpan.MaxValue: without end) for a message; null and TryAgain
        /// when none came. Throws once the socket or its context is disposed.
        /// </summary>
        public byte[] Receive(byte[] buffer, TimeSpan timeout, out int size)
        {
            var deadline = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            while (true)
            {
                byte[] message;
                lock (_sync)
                {
                    ThrowIfDisposed();
                    // whole milliseconds: NetMQ waits without end on a part of one
                    var wait = Math.Floor(Math.Min(Slice.TotalMilliseconds, Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)));
                    if (_socket.TryReceiveFrameBytes(TimeSpan.FromMilliseconds(wait), out message))
                    {
                        ReceiveStatus = ReceiveStatus.Received;
                        size = message.Length;
                        return message;
                    }
                }
                if (DateTime.UtcNow >= deadline)
                {
                    ReceiveStatus = ReceiveStatus.TryAgain;
                    size = -1;
                    return null;
                }
            }
        }

        void ThrowIfDisposed()
        {
            if (_disposed) throw new ZmqSocketException(ETERM, "Context was terminated");
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_sync) _socket.Dispose();
        }
    }
}
