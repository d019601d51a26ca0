/*
 * Command server over a bound REP socket. It keeps two handler tables: request-response functions
 * keyed by request plus response type name, and one-way actions keyed by command type name. Each
 * typed delegate is wrapped in an object-typed delegate emitted with DynamicMethod. Start
 * registers a one-shot thread-pool wait with a 1 ms timeout on a reset event. Each timeout handles
 * one command and re-registers the wait, so commands are processed one at a time until Release
 * sets the event. Each command is answered with a handler reply, an empty buffer for a successful
 * one-way command, or a serialized ZeroMQError.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Phoenix.ZeroMQConnectors
{
    using ZeroMQ;

    public sealed class ZeroMQReceiver : ZeroMQBase
    {
        /// <summary>
        /// Key is TRequest.Name plus TResponse.Name. Registering the same pair again replaces the
        /// handler.
        /// </summary>
        private Dictionary<string, Func<object, object>> _commandFuncs;
        /// <summary>
        /// Key is TCommand.Name alone.
        /// </summary>
        private Dictionary<string, Action<object>> _commandActions;
        /// <summary>
        /// Stays unset while the receiver runs. Setting it makes the pending wait complete with
        /// timeout false, which stops the loop.
        /// </summary>
        private ManualResetEvent _reset = new ManualResetEvent(false);
        private RegisteredWaitHandle _handle;

        public Action<Exception> ErrorReceived { get; set; }

        private static readonly Type _objectType;

        #region constructor

        /// <summary>
        /// Registers the error reply type with MessageShark before any receiver can send one.
        /// </summary>
        static ZeroMQReceiver()
        {
            _objectType = typeof(object);
            ZeroMQCommandReply.Register();
        }

        /// <summary>
        /// Reply for a successful one-way command, because a REP socket must answer every request
        /// before it can receive the next.
        /// </summary>
        private readonly byte[] EMPTY_BUFFER = new byte[0];
        
        protected override SocketType SocketType
        {
            get { return SocketType.REP; }
        }

        public ZeroMQReceiver(string address) : base(address)
        {
            _commandFuncs = new Dictionary<string, Func<object, object>>();
            _commandActions = new Dictionary<string, Action<object>>();
            _reset.Reset();
        }

        protected override void Setup(string address)
        {            
            Socket.Bind(address);
        }

        #endregion

        #region register

        /// <summary>
        /// Emits a method whose first argument is the typed delegate and whose second is the
        /// untyped request. It casts the request with isinst, so an object of the wrong type
        /// arrives as null. It then calls Invoke and returns the result as object.
        /// </summary>
        private static Func<object, object> GetFunc<TRequest, TResponse>(Func<TRequest, TResponse> func)
            where TRequest : class
            where TResponse : class
        {
            var dm = new DynamicMethod(func.Method.Name + "func", _objectType, new[] { typeof(Func<TRequest, TResponse>), _objectType }, true);
            var ilGenerator = dm.GetILGenerator();

            ilGenerator.Emit(OpCodes.Ldarg_0);
            ilGenerator.Emit(OpCodes.Ldarg_1);
            ilGenerator.Emit(OpCodes.Isinst, typeof(TRequest));
            ilGenerator.Emit(OpCodes.Callvirt, typeof(Func<TRequest, TResponse>).GetMethod("Invoke"));
            ilGenerator.Emit(OpCodes.Isinst, typeof(object));
            ilGenerator.Emit(OpCodes.Ret);

            // Passing func as the target binds it to the first argument, so the returned
            // Func<object, object> calls the typed delegate directly.
            return dm.CreateDelegate(typeof(Func<object, object>), func) as Func<object, object>;
        }

        /// <summary>
        /// Same wrapping as GetFunc, for actions with no result.
        /// </summary>
        private static Action<object> GetAction<TCommand>(Action<TCommand> action)
            where TCommand : class
        {
            var dm = new DynamicMethod(action.Method.Name + "action", typeof(void), new[] { typeof(Action<TCommand>), _objectType }, true);
            var ilGenerator = dm.GetILGenerator();

            ilGenerator.Emit(OpCodes.Ldarg_0);
            ilGenerator.Emit(OpCodes.Ldarg_1);
            ilGenerator.Emit(OpCodes.Isinst, typeof(TCommand));
            ilGenerator.Emit(OpCodes.Callvirt, typeof(Action<TCommand>).GetMethod("Invoke"));
            ilGenerator.Emit(OpCodes.Ret);

            return dm.CreateDelegate(typeof(Action<object>), action) as Action<object>;
        }

        public void Register<TRequest, TResponse>(Func<TRequest, TResponse> command)
            where TRequest : class
            where TResponse : class
        {
            // For example, Register<Ping, Pong> stores the handler under "PingPong", which must
            // equal the Key that the sender writes.
            var id = typeof(TRequest).Name + typeof(TResponse).Name;            
            _commandFuncs[id] = GetFunc(command);
        }

        public void Register<TCommand>(Action<TCommand> command)
            where TCommand : class
        {
            // Must equal the Key the sender writes for a one-way command, which is the command's
            // type name.
            var id = typeof(TCommand).Name;
            _commandActions[id] = GetAction(command);
        }

        #endregion

        #region process
        
        /// <summary>
        /// Sends a serialized ZeroMQError when an exception is given, otherwise an empty buffer. It
        /// returns quietly if the socket is gone or already disposed.
        /// </summary>
        private void SendEmptyResponse(Exception ex = null)
        {
            try
            {
                if (Socket == null)
                {
                    return;
                }
                if (ex != null)
                {
                    Socket.Send(new ZeroMQError(ex).Serialize());
                }
                else
                {
                    Socket.Send(EMPTY_BUFFER);
                }
            }
            catch (ObjectDisposedException) { }
        }

        [HandleProcessCorruptedStateExceptions]
        private void ProcessEvent(object state, bool timeout)
        {
            if (timeout)
            {
                try
                {
                    HandleCommand();                    
                }                
                catch (Exception ex)
                {
                    OnErrorReceived(ex);
                }
                // The wait was registered to run only once, so it is replaced with a fresh
                // registration to keep the loop going.
                _handle.Unregister(null);
                _handle = ThreadPool.RegisterWaitForSingleObject(_reset, ProcessEvent, null, 1, true);
            }
            else
            {
                _handle.Unregister(null);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void HandleCommand()
        {
            // Records that a one-way reply has gone out, so the catch-all below does not send a
            // second reply on the REP socket.
            var responded = false;
            var socket = Socket;
            if (socket == null)
            {
                return;
            }
            try
            {
                // With no timeout this blocks the thread-pool thread until a request arrives.
                var recBuf = socket.Recv();
                if (recBuf.Length == 0)
                {
                    return;
                }
                // The deserialized command object itself is what gets passed to the handler.
                var cmd = recBuf.Deserialize<IZeroMQCommand>();
                var cmdKey = cmd.Key;
                Func<object, object> func = _commandFuncs.ContainsKey(cmdKey) ? _commandFuncs[cmdKey] : null;
                Action<object> action = _commandActions.ContainsKey(cmdKey) ? _commandActions[cmdKey] : null;
                // An unknown key throws here, and the general catch below replies with the error.
                if (func == null && action == null)
                {
                    throw new ZeroMQFaultException(string.Format("No handler is registered for {0}", cmdKey));
                }
                if (cmd.Pattern == ZeroPatternType.RequestResponse)
                {
                    IZeroMQCommandReply response = null;
                    try
                    {
                        // A result that is not an IZeroMQCommandReply becomes null.
                        response = func(cmd) as IZeroMQCommandReply;
                    }
                    catch (Exception ex)
                    {
                        // A handler exception is returned as a ZeroMQCommandReply carrying the
                        // error, which the sender turns into a ZeroMQFaultException.
                        response = new ZeroMQCommandReply { Exception = new ZeroMQError(ex) };
                        OnErrorReceived(ex);
                    }
                    socket.Send(response.Serialize());
                }
                else if (cmd.Pattern == ZeroPatternType.OneWay)
                {
                    Exception e = null;
                    // An async one-way command is acknowledged at once. Faults in its handler
                    // reach only ErrorReceived, never the sender.
                    if (cmd.IsAsync)
                    {
                        Task.Factory.StartNew(o =>
                        {
                            var options = (Tuple<Action<object>, IZeroMQCommand>)o;
                            // The action and command travel as task state, so the lambda captures
                            // nothing.
                            options.Item1(options.Item2);
                        }, new Tuple<Action<object>, IZeroMQCommand>(action, cmd)).HandleFault(ErrorReceived);
                    }
                    else
                    {
                        try
                        {
                            action(cmd);
                        }
                        catch (Exception ex)
                        {
                            e = ex;
                            OnErrorReceived(ex);
                        }
                    }
                    // A synchronous failure reaches the sender as a ZeroMQError. A success, or any
                    // async command, gets an empty buffer.
                    SendEmptyResponse(e);
                    responded = true;
                }
            }
            catch(SEHException seh)
            {
                // Reconnects only when the native fault can be resumed. In every case the fault is
                // logged and no reply is sent.
                if (seh.CanResume())
                {
                    Reconnect();
                }
                EventLog.WriteEntry("ZeroMQ-Receiver-SEHException", seh.ToString());
            }
            catch (AccessViolationException av)
            {
                Reconnect();
                EventLog.WriteEntry("ZeroMQ-Receiver-AccessViolationException", av.ToString());
            }
            catch (Exception ex)
            {
                // Sends the failure back as a ZeroMQError unless a one-way reply already went out,
                // then reports it locally.
                if (!responded)
                {
                    SendEmptyResponse(ex);
                }
                OnErrorReceived(ex);
            }
        }

        #endregion

        /// <summary>
        /// Clears the stop event and schedules the first 1 ms wait. From then on the loop drives
        /// itself through ProcessEvent.
        /// </summary>
        public void Start()
        {
            _reset.Reset();
            _handle = ThreadPool.RegisterWaitForSingleObject(_reset, ProcessEvent, null, 1, true);
        }                

        /// <summary>
        /// Does nothing when no handler is set.
        /// </summary>
        private void OnErrorReceived(Exception ex)
        {
            if (ErrorReceived == null)
            {
                return;
            }
            ErrorReceived(ex);
        }

        protected override void Release()
        {
            // The event is set first, so the next ProcessEvent callback unregisters instead of
            // handling more commands.
            _reset.Set();
            _commandFuncs.Clear();
            _commandFuncs = null;
            base.Release();
        }
    }
}
