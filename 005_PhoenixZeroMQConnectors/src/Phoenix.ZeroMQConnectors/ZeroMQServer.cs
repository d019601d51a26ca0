/*
 * Request-reply server over a bound REP socket, the counterpart of ZeroMQClient. Handlers are
 * stored as plain delegates keyed by request plus response type name. Start runs a long-running
 * loop that receives a ZeroMQCommand, looks up the handler by ID, invokes it through DynamicInvoke
 * and always sends back a MessageShark-encoded response.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Phoenix.ZeroMQConnectors
{
    using MessageShark;
    using ZeroMQ;

    public sealed class ZeroMQServer : ZeroMQBase
    {
        /// <summary>
        /// The key string equals the ID that ZeroMQCommand builds from the same two type names.
        /// </summary>
        private Dictionary<string, Delegate> _commandDelegates;
        /// <summary>
        /// Volatile so that the loop thread sees Release clearing it.
        /// </summary>
        private volatile bool _running;
        private Task _responseTask;

        protected override SocketType SocketType
        {
            get { return SocketType.REP; }
        }

        public ZeroMQServer(string address) : base(address)
        {
            _commandDelegates = new Dictionary<string, Delegate>();
        }        

        protected override void Setup(string address)
        {            
            Socket.Bind(address);
        }

        public void Register<TRequest, TResponse>(Func<TRequest, TResponse> command)
            where TRequest : IZeroMQRequest
            where TResponse : IZeroMQResponse
        {
            var key = typeof(TRequest).Name + typeof(TResponse).Name;
            _commandDelegates[key] = command;
        }

        [HandleProcessCorruptedStateExceptions]
        private void HandleCommand()
        {
            while(_running)
            {
                // Set only after Recv returns, so a receive failure leads to no reply.
                var received = false;
                IZeroMQResponse response = null;
                try
                {
                    var recBuf = Socket.Recv();
                    received = true;
                    var cmd = recBuf.Deserialize<ZeroMQCommand>();
                    if(!_commandDelegates.ContainsKey(cmd.ID))
                    {
                        // The continue still runs the finally block, so an unknown ID is answered
                        // with a null response.
                        continue;
                    }
                    var method = _commandDelegates[cmd.ID];
                    // DynamicInvoke uses reflection, and a handler exception arrives wrapped in
                    // TargetInvocationException.
                    response = method.DynamicInvoke(cmd.Request) as IZeroMQResponse;
                }               
                catch (AccessViolationException ave)
                {
                    OnErrorReceived(ave);
                    // An access violation is reported and ends the loop. Other exceptions are
                    // reported and the loop carries on.
                    break;
                }
                catch(Exception ex)
                {
                    OnErrorReceived(ex);
                }
                finally
                {
                    // a REP socket takes its next request only once it has replied: null when none came
                    if (received)
                    {
                        Socket.Send(MessageSharkSerializer.Serialize(response));
                    }
                }
            }
        }

        public void Start()
        {
            _running = true;
            // ErrorReceived is read when Start runs, so faults escaping the loop reach only the
            // handler set before this call.
            _responseTask = Task.Factory.StartNew(HandleCommand, TaskCreationOptions.LongRunning).HandleFault(ErrorReceived);
        }        

        private void OnErrorReceived(Exception ex)
        {
            if (ErrorReceived == null)
            {
                return;
            }
            ErrorReceived(ex);
        }

        public Action<Exception> ErrorReceived { get; set; }

        #region ZeroMQBase

        /// <summary>
        /// Clears the running flag and drops the handlers before the base disposes the socket. A
        /// loop blocked in Recv sees the flag only after that call returns. Disposing a task that
        /// is still running throws, and the empty catch absorbs this.
        /// </summary>
        protected override void Release()
        {
            try
            {
                if (_responseTask != null)
                {
                    _responseTask.Dispose();
                }
            }
            catch {}
            finally
            {
                _running = false;
                _responseTask = null;
                _commandDelegates.Clear();
                _commandDelegates = null;
            }
            base.Release();
        }

        #endregion
    }
}
