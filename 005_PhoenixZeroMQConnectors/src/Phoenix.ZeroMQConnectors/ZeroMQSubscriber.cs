/*
 * Receiver over a SUB socket that binds, with publishers connecting to it, and subscribes to every
 * message. Start runs a long-running loop that deserializes each frame as TMessage. Each message
 * is passed to Received inline when its IsSync flag is set, and on a new task otherwise. Errors go
 * to ErrorReceived on a separate task.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Phoenix.ZeroMQConnectors
{
    using ZeroMQ;

    public sealed class ZeroMQSubscriber<TMessage> : ZeroMQBase 
        where TMessage : class, IZeroMQMessage
    {
        /// <summary>
        /// An empty subscription prefix matches every message.
        /// </summary>
        private static readonly byte[] _emptyBuffer = new byte[0];
        private volatile bool _running = false;
        private Task _receiveTask;

        #region constructor

        public ZeroMQSubscriber(string address) : base(address)
        {
        }

        protected override SocketType SocketType
        {
            get { return SocketType.SUB; }
        }        

        protected override void Setup(string address)
        {
            Socket.Bind(address);
            Socket.Subscribe(_emptyBuffer);
        }

        #endregion

        #region methods

        public Action<TMessage> Received { get; set; }
        public Action<Exception> ErrorReceived { get; set; }
        
        private void OnReceived(TMessage message)
        {
            if (Received == null)
            {
                return;
            }
            // Synchronous delivery blocks the receive loop until the handler returns. Async
            // delivery starts one task per message, so handlers may run concurrently and out of
            // order.
            if (message.IsSync)
            {
                Received(message);
            }
            else
            {
                Task.Factory.StartNew(InvokeReceived, message).HandleFault(ErrorReceived);
            }            
        }        

        /// <summary>
        /// The error is raised on its own task. A fault inside ErrorReceived is routed back to
        /// ErrorReceived through HandleFault.
        /// </summary>
        private void OnErrorReceived(Exception ex)
        {
            if (ErrorReceived == null)
            {
                return;
            }
            Task.Factory.StartNew(o => 
            {
                ErrorReceived(o as Exception);
            }, ex).HandleFault(ErrorReceived);
        }

        /// <summary>
        /// Task-state entry point that casts the boxed message back to TMessage.
        /// </summary>
        private void InvokeReceived(object o)
        {
            Received(o as TMessage);
        }

        [HandleProcessCorruptedStateExceptions]
        private void HandleCommand()
        {
            while (_running)
            {
                try
                {
                    var recBuf = Socket.Recv();
                    OnReceived(recBuf.Deserialize<TMessage>());
                }
                catch (AccessViolationException ave)
                {
                    OnErrorReceived(ave);
                    break;
                }
                catch (Exception ex)
                {
                    OnErrorReceived(ex);
                }
            }            
        }        

        public void Start()
        {
            _running = true;
            // ErrorReceived is read when Start runs, so faults escaping the loop reach only the
            // handler set before this call.
            _receiveTask = Task.Factory.StartNew(HandleCommand, TaskCreationOptions.LongRunning).HandleFault(ErrorReceived);
        }

        #endregion

        #region ZeroMQBase

        /// <summary>
        /// Clears the running flag before the base disposes the socket. A loop blocked in Recv
        /// notices the flag only after that call returns or fails.
        /// </summary>
        protected override void Release()
        {
            try
            {
                if (_receiveTask != null)
                {
                    _receiveTask.Dispose();
                }                
            }
            catch { }
            finally
            {
                _running = false;
                _receiveTask = null;
            }
            base.Release();
        }        

        #endregion
    }
}
