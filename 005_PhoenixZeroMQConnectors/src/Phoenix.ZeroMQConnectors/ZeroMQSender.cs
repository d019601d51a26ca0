/*
 * Command client over REQ sockets that keeps one socket per managed thread, created lazily by
 * GetSocket with retries, instead of the single base socket. The one-way Send marks the command
 * OneWay, keys it by its type name and treats any non-empty reply as a ZeroMQError from the
 * receiver. The request-response Send keys by request plus response type name and turns a
 * ZeroMQCommandReply into a ZeroMQFaultException. Disposed-object, COM and SEH faults in a one-way
 * send trigger Reconnect and a resend.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Phoenix.ZeroMQConnectors
{
    using ZeroMQ;

    public sealed class ZeroMQSender : ZeroMQBase
    {
        private const int RETRY_COUNT = 10;        
        private static readonly SendStatus[] _failedStatus = { SendStatus.Incomplete, SendStatus.Interrupted };

        /// <summary>
        /// Keyed by managed thread id. Because REQ sockets must alternate send and receive, each
        /// thread keeps its own socket so concurrent callers do not interleave on one.
        /// </summary>
        private ConcurrentDictionary<int, ZmqSocket> _sockets;

        #region constructor

        /// <summary>
        /// Registers the error reply type so that request-response replies can be deserialized as
        /// ZeroMQCommandReply.
        /// </summary>
        static ZeroMQSender()
        {
            ZeroMQCommandReply.Register();
        }

        public ZeroMQSender(string address) : base(address)
        {
            // Set only after the base constructor returns. GetSocket also creates the cache if it
            // is still null.
            _sockets = new ConcurrentDictionary<int, ZmqSocket>();
        }

        /// <summary>
        /// Creates nothing at construction time. Sockets are made per thread on first use of
        /// Socket.
        /// </summary>
        protected override void SetupSocket(string address)
        {            
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Release()
        {
            // Disposes every per-thread socket, swallowing errors, before the base releases the
            // contexts.
            if (_sockets != null)
            {
                foreach (var item in _sockets)
                {
                    try
                    {
                        if (item.Value != null)
                        {
                            item.Value.Dispose();
                        }
                    }
                    catch (COMException) { }
                    catch (SEHException) { }
                    catch{}
                }
            }
            _sockets.Clear();
            base.Release();
        }

        /// <summary>
        /// Every read goes through GetSocket, so each thread sees its own socket.
        /// </summary>
        protected override ZmqSocket Socket
        {
            get
            {                
                return GetSocket();
            }
        }

        /// <summary>
        /// Returns the calling thread's socket, creating and connecting one on first use. A failure
        /// disposes the partial socket and recurses with retry + 1. Retry counts 0 through 10 give
        /// 11 attempts before ZeroMQFaultException is thrown.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private ZmqSocket GetSocket(int retry = 0)
        {
            ZmqSocket sock = null;
            try
            {
                var id = System.Threading.Thread.CurrentThread.ManagedThreadId;
                if (Context == null)
                {
                    return null;
                }
                if (_sockets == null)
                {
                    _sockets = new ConcurrentDictionary<int, ZmqSocket>();
                }
                if (!_sockets.TryGetValue(id, out sock) || sock == null)
                {
                    sock = Context.CreateSocket(SocketType);
                    sock.Linger = TimeSpan.FromMilliseconds(0);
                    sock.Connect(_address);
                    _sockets[id] = sock;
                }                
            }
            catch (Exception)
            {
                if (sock != null)
                {
                    sock.Dispose();
                }
                sock = null;
                if (retry < RETRY_COUNT)
                {
                    sock = GetSocket(retry + 1);
                }
            }
            if (sock == null)
            {
                throw new ZeroMQFaultException(string.Format("Could not connect to Socket endpoint: {0} after multiple retries({1})", _address, RETRY_COUNT));
            }
            return sock;
        }

        #endregion

        protected override SocketType SocketType
        {
            get { return SocketType.REQ; }
        }

        /// <summary>
        /// Only Interrupted and TryAgain throw, as a ZmqSocketException whose code is the status
        /// value. Every other status passes.
        /// </summary>
        private static void HandleRecvResult(ReceiveStatus result)
        {
            var needToThrow = result == ReceiveStatus.Interrupted ||
                              result == ReceiveStatus.TryAgain;
            if (needToThrow)
            {
                throw new ZmqSocketException((int)result, "Recv Error: " + result);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void Resend<TCommand>(TCommand command) where TCommand : class
        {            
            Reconnect();
            Send(command);
        }

        [HandleProcessCorruptedStateExceptions]
        public void Send<TCommand>(TCommand cmd) where TCommand : class
        {
            try
            {
                var zeroCmd = cmd as IZeroMQCommand;
                // The command must implement IZeroMQCommand. The key is the command's type name,
                // matching Register<TCommand> on the receiver. IsAsync keeps whatever value the
                // caller set.
                zeroCmd.Pattern = ZeroPatternType.OneWay;
                zeroCmd.Key = typeof(TCommand).Name;

                var sendResult = Socket.Send(zeroCmd.Serialize());

                // Any status other than Sent repeats the whole send on the same thread's socket.
                if (sendResult != SendStatus.Sent)
                {
                    Send(cmd);
                    return;
                }

                var recvBuffer = Socket.Recv(Timeout);

                HandleRecvResult(Socket.ReceiveStatus);

                // An empty reply means success. Any bytes are a ZeroMQError from the receiver,
                // which is rethrown here as a fault.
                if (recvBuffer != null && recvBuffer.Length > 0)
                {
                    var error = recvBuffer.Deserialize<ZeroMQError>();
                    throw new ZeroMQFaultException(error);
                }

                return;
            }            
            catch (ObjectDisposedException)
            {
                // Only disposed-object, COM and SEH faults lead to a reconnect and resend.
                // ZeroMQFaultException and other exceptions reach the caller.
                Resend(cmd);
            }
            catch (COMException)
            {
                Resend(cmd);
            }
            catch (SEHException)
            {
                Resend(cmd);
            }
        }

        public TResponse Send<TRequest, TResponse>(TRequest req)
            where TRequest : class
            where TResponse : class
        {
            var zeroReq = req as IZeroMQCommand;
            // IsAsync is forced off because the reply must come back within this call. The key,
            // for example "PingPong", must match Register<TRequest, TResponse> on the receiver.
            zeroReq.IsAsync = false;
            zeroReq.Pattern = ZeroPatternType.RequestResponse;
            zeroReq.Key = typeof(TRequest).Name + typeof(TResponse).Name;

            var sendResult = Socket.Send(zeroReq.Serialize());

            if (sendResult != SendStatus.Sent)
            {
                return Send<TRequest, TResponse>(req);
            }
            var recBuf = Socket.Recv(Timeout);
            // Read through the interface, so either a handler reply or an error reply can come
            // back.
            var response = recBuf.Deserialize<IZeroMQCommandReply>();

            HandleRecvResult(Socket.ReceiveStatus);

            // Receiving the concrete ZeroMQCommandReply type is treated as a handler failure and
            // rethrown with its error text.
            if (response is ZeroMQCommandReply)
            {
                throw new ZeroMQFaultException((response as ZeroMQCommandReply).Exception);
            }
            return response as TResponse;
        }
    }
}
