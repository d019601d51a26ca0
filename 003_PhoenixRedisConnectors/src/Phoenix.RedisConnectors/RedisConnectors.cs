/*
 * Runs a request/reply and one-way command channel over Redis lists. A RedisReceiver starts a
 * local redis-server process, pops serialized commands from the list "request_" + name, and
 * dispatches them by a type-name key to registered handlers. A RedisSender pushes a command onto
 * that list and then blocks on a reply list named by a fresh GUID. Both sides share one
 * RedisNativeClient per managed thread through the base class. The receiver must have its handlers
 * registered before Start, and Dispose or Reconnect tears down every pooled connection.
 */
namespace Phoenix.RedisConnectors {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using ServiceStack.Redis;

    /// <summary>
    /// Keeps one Redis client per managed thread and owns their disposal; the subclasses add the
    /// sending or receiving protocol on top.
    /// </summary>
    public abstract class RedisServerBase : IDisposable {
        internal const int TIMEOUT = 10000;
        /// <summary>
        /// BRPop takes whole seconds, so the 10000 ms constant is later read as
        /// Timeout.TotalSeconds, which is 10.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(TIMEOUT);
        const int RETRY_COUNT = 10;
        /// <summary>
        /// Keyed by ManagedThreadId, so a client is only ever used by the thread that created it.
        /// </summary>
        protected System.Collections.Concurrent.ConcurrentDictionary<int, RedisNativeClient> _connections;

        protected string _host;
        protected int _port;
        protected bool _disposed;
        protected string _name;
        protected string _requestName;

        /// <summary>
        /// Initializes a new instance of the <see cref="RedisServerBase" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="host">The host.</param>
        /// <param name="port">The port.</param>
        public RedisServerBase(string name, string host, int port) {
            this._name = name;
            this._host = host;
            this._port = port;
            // Both sender and receiver derive the same request list name from the shared name,
            // e.g. "orders" gives "request_orders".
            this._requestName = "request_" + name;
            this._connections = new System.Collections.Concurrent.ConcurrentDictionary<int, RedisNativeClient>();
        }
        /// <summary>
        /// Gets the connection.
        /// </summary>
        public RedisNativeClient Connection {
            get {
                RedisNativeClient client;
                var threadID = Thread.CurrentThread.ManagedThreadId;
                if(this._connections == null) this._connections = new System.Collections.Concurrent.ConcurrentDictionary<int, RedisNativeClient>();
                // A cached client is replaced when it is missing, null, no longer connected, or
                // has recorded an exception.
                if(!this._connections.TryGetValue(threadID, out client) || client == null || (client != null && (!client.IsSocketConnected() || client.HadExceptions))) {
                    if(client != null) client.Dispose();
                    client = new RedisNativeClient(this._host, this._port);
                    // Very large socket timeouts keep a long blocking pop from being cut off by
                    // the client itself.
                    client.ReceiveTimeout = client.SendTimeout = 100000000;
                    this._connections[threadID] = client;
                }
                return client;
            }
        }
        /// <summary>
        /// Dropping every pooled client makes the next Connection read on each thread open a fresh
        /// socket; nothing happens after disposal.
        /// </summary>
        protected void Reconnect() {
            if(this._disposed) return;
            this.Release();
        }

        public bool IsClosed {
            get {
                return this._disposed;
            }
        }
        /// <summary>
        /// Disposes each pooled client, ignoring errors from any one of them, then empties the pool
        /// so later reads reconnect.
        /// </summary>
        protected virtual void Release() {
            if(this._connections != null)
                foreach(var item in this._connections)
                    try {
                        if(item.Value != null)
                            item.Value.Dispose();
                    } catch { }
            this._connections.Clear();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="RedisServerBase"/> class.
        /// </summary>
        ~RedisServerBase() {
            this.Dispose(false);
        }
        /// <summary>
        /// The _disposed flag makes repeated calls harmless, and the finalizer is suppressed only
        /// on an explicit Dispose.
        /// </summary>
        protected void Dispose(bool disposing) {
            if(this._disposed) return;
            if(disposing) GC.SuppressFinalize(this);
            this.Release();
            this._disposed = true;
        }
        public void Dispose() {
            this.Dispose(true);
        }
    }

    /// <summary>
    /// Hosts the redis-server process and serves commands from the request list on a thread-pool
    /// wait loop.
    /// </summary>
    public sealed class RedisReceiver : RedisServerBase {
        /// <summary>
        /// Request/response handlers keyed by request type name plus response type name.
        /// </summary>
        Dictionary<string, Func<object, object>> _commandFuncs;
        /// <summary>
        /// One-way handlers keyed by the command type name alone.
        /// </summary>
        Dictionary<string, Action<object>> _commandActions;
        static readonly Type _objectType = typeof(object);
        readonly byte[] EMPTY_BUFFER = new byte[] { };
        /// <summary>
        /// Stays unset while running; setting it in Release ends the ProcessEvent loop.
        /// </summary>
        ManualResetEvent _reset = new ManualResetEvent(false);
        RegisteredWaitHandle _handle;

        Process _redisProcess = null;
        Thread _processThread = null;

        static RedisReceiver() {
            RedisCommandReply.Register();
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="RedisReceiver" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="host">The host.</param>
        /// <param name="port">The port.</param>
        public RedisReceiver(string name, string host, int port) :
            base(name, host, port) {
            this._commandFuncs = new Dictionary<string, Func<object, object>>();
            this._commandActions = new Dictionary<string, Action<object>>();
            _reset.Reset();
        }

        /// <summary>
        /// Extracts the embedded server binary for the OS bitness into the application directory if
        /// it is not already there. It then replaces any running instance and starts a new one on
        /// the configured port. For example, port 6379 gives the arguments "--port 6379
        /// --dbfilename 6379.rdb".
        /// </summary>
        void StartRedisServer() {
            var is64BitOS = Environment.Is64BitOperatingSystem;
            var resName = string.Format("Phoenix.RedisConnectors.Server.{0}.redis-server.exe", is64BitOS ? "x64" : "x86");
            var dirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "redis-server.exe");
            if(File.Exists(dirPath) == false) {
                using(var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resName)) {
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    File.WriteAllBytes(dirPath, bytes);
                }
            }

            StopRedis();

            _redisProcess = System.Diagnostics.Process.Start(new ProcessStartInfo(dirPath, string.Format("--port {0} --dbfilename {0}.rdb", this._port)) {
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal,
                RedirectStandardError = false,
                RedirectStandardInput = false,
                RedirectStandardOutput = false,
                ErrorDialog = false,
            });

            // A background thread just waits for the server process to exit.
            _processThread = new Thread(() => _redisProcess.WaitForExit());
            _processThread.SetApartmentState(ApartmentState.STA);
            _processThread.Start();
        }
        /// <summary>
        /// Aborts the waiting thread and kills the process if it is still running, so
        /// StartRedisServer can safely call this first.
        /// </summary>
        void StopRedis() {
            if(_processThread != null) {
                try {
                    _processThread.Abort();
                } catch {
                    Thread.ResetAbort();
                }
            }

            if(_redisProcess != null && !_redisProcess.HasExited) {
                try {
                    _redisProcess.Kill();
                } catch { }
            }

            _redisProcess = null;
        }
        /// <summary>
        /// Builds an untyped wrapper around a typed handler. The emitted method takes the delegate
        /// as its first argument, and CreateDelegate binds func to it, leaving a single object
        /// parameter. The argument is cast with isinst, so an object of the wrong type reaches the
        /// handler as null.
        /// </summary>
        static Func<object, object> GetFunc<TRequest, TResponse>(Func<TRequest, TResponse> func)
            where TRequest : class
            where TResponse : class {
            var method = new System.Reflection.Emit.DynamicMethod(func.Method.Name + "func", _objectType, new[] { typeof(Func<TRequest, TResponse>), _objectType }, true);
            var il = method.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0); // the handler, target and all
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
            il.Emit(System.Reflection.Emit.OpCodes.Isinst, typeof(TRequest)); //obj => obj as TRequest
            il.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(Func<TRequest, TResponse>).GetMethod("Invoke"));
            // TResponse is constrained to a class, so this cast leaves the result unchanged.
            il.Emit(System.Reflection.Emit.OpCodes.Isinst, typeof(object)); // -> as object
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            return method.CreateDelegate(typeof(Func<object, object>), func) as Func<object, object>;
        }
        /// <summary>
        /// Same technique as GetFunc, for handlers without a result.
        /// </summary>
        static Action<object> GetAction<TCommand>(Action<TCommand> action)
            where TCommand : class {
            var method = new System.Reflection.Emit.DynamicMethod(action.Method.Name + "action", typeof(void), new[] { typeof(Action<TCommand>), _objectType }, true);
            var il = method.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0); // the handler, target and all
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
            il.Emit(System.Reflection.Emit.OpCodes.Isinst, typeof(TCommand));
            il.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(Action<TCommand>).GetMethod("Invoke"));
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            return method.CreateDelegate(typeof(Action<object>), action) as Action<object>;
        }
        public void Register<TRequest, TResponse>(Func<TRequest, TResponse> command)
            where TRequest : class
            where TResponse : class {
            // Must match the key RedisSender builds, e.g. GetUser and UserReply give
            // "GetUserUserReply". A later registration for the same pair replaces the earlier one.
            var key = typeof(TRequest).Name + typeof(TResponse).Name;
            this._commandFuncs[key] = GetFunc(command);
        }
        public void Register<TCommand>(Action<TCommand> command)
            where TCommand : class {
            var key = typeof(TCommand).Name;
            this._commandActions[key] = GetAction(command);
        }
        /// <summary>
        /// An empty list entry tells a one-way sender that the command succeeded. A serialized
        /// RedisError tells it the command failed.
        /// </summary>
        void SendEmptyResponse(string key, Exception ex = null) {
            try {
                if(this.Connection == null) return;
                if(ex != null) {
                    this.Connection.RPush(key, new RedisError(ex).Serialize());
                } else {
                    this.Connection.RPush(key, EMPTY_BUFFER);
                }
            } catch(ObjectDisposedException) {
            }
        }

        /// <summary>
        /// Registered with a 1 ms timeout and executeOnlyOnce. While _reset stays unset, the
        /// callback fires with timeout true. It then blocks indefinitely on BRPop, handles one
        /// command, and re-registers itself. Once Release sets _reset, the callback sees timeout
        /// false and stops.
        /// </summary>
        private void ProcessEvent(object state, bool timeout) {
            if(timeout) {
                try {
                    var request = Connection.BRPop(_requestName, 0);
                    if(request != null) {
                        // BRPop returns the list name at index 0 and the popped value at index 1.
                        var buffer = request[1];
                        HandleCommand(buffer);
                    }
                } catch(Exception ex) {
                    this.OnErrorReceived(ex);
                }
                _handle.Unregister(null);
                _handle = ThreadPool.RegisterWaitForSingleObject(_reset, this.ProcessEvent, null, 1, true);
            } else {
                _handle.Unregister(null);
            }
        }
        /// <summary>
        /// Deserializes a command and looks up its handler by key. The result goes back on the list
        /// named by the command's ID. A key with no handler gets no reply at all, so the sender
        /// waits out its own timeout.
        /// </summary>
        void HandleCommand(byte[] buffer) {
            var isRedisSent = false;
            var commandIDKey = string.Empty;
            var client = this.Connection;
            if(client == null) return;
            try {
                if(buffer.Length == 0) return;
                var command = buffer.Deserialize<IRedisCommand>();
                var key = command.Key;
                commandIDKey = command.CommandID;
                var fn = this._commandFuncs.ContainsKey(key) ? this._commandFuncs[key] : null;
                var act = this._commandActions.ContainsKey(key) ? this._commandActions[key] : null;
                if(fn == null && act == null) return;
                if(command.Pattern == RedisPatternType.RequestResponse) {
                    IRedisCommandReply response = null;
                    try {
                        // A handler exception is turned into a RedisCommandReply carrying the
                        // error, which the sender recognises and rethrows.
                        response = fn(command) as IRedisCommandReply;
                    } catch(Exception ex) {
                        response = new RedisCommandReply() {
                            Exception = new RedisError(ex)
                        };
                        this.OnErrorReceived(ex);
                    }
                    client.RPush(commandIDKey, response.Serialize());
                } else if(command.Pattern == RedisPatternType.OneWay) {
                    Exception err = null;
                    // For async commands, the reply is sent as soon as the task is queued. The
                    // sender therefore learns only that the command was accepted, and later faults
                    // go only to ErrorReceived.
                    if(command.IsAsync) {
                        System.Threading.Tasks.Task.Factory.StartNew(o => {
                            var tuple = o as Tuple<Action<object>, IRedisCommand>;
                            tuple.Item1(tuple.Item2);
                        }, new Tuple<Action<object>, IRedisCommand>(act, command))
                            .HandleFault(this.ErrorReceived);
                    } else {
                        try {
                            act(command);
                        } catch(Exception ex) {
                            err = ex;
                            this.OnErrorReceived(ex);
                        }
                    }
                    this.SendEmptyResponse(commandIDKey, err);
                    // Prevents the outer catch from pushing a second reply for the same command.
                    isRedisSent = true;
                }
            } catch(Exception ex) {
                // Failures before any reply, such as a bad payload, are still reported to the
                // waiting sender using whatever command ID was read.
                if(isRedisSent == false) this.SendEmptyResponse(commandIDKey, ex);
                this.OnErrorReceived(ex);
            }
        }
        /// <summary>
        /// Handlers should be registered before this, since the dispatch loop begins reading the
        /// request list at once.
        /// </summary>
        public void Start() {
            StartRedisServer();
            _reset.Reset();
            _handle = ThreadPool.RegisterWaitForSingleObject(_reset, this.ProcessEvent, null, 1, true);
        }
        void OnErrorReceived(Exception ex) {
            if(this.ErrorReceived == null) return;
            this.ErrorReceived(ex);
        }
        public Action<Exception> ErrorReceived { get; set; }

        /// <summary>
        /// Setting _reset first lets the pending wait callback end the loop; then the server
        /// process is stopped and the connections are released.
        /// </summary>
        protected override void Release() {
            _reset.Set();
            _commandFuncs.Clear();
            _commandFuncs = null;
            StopRedis();
            base.Release();
        }
    }

    public sealed class RedisSender : RedisServerBase {
        static RedisSender() {
            RedisCommandReply.Register();
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="RedisSender" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="host">The host.</param>
        /// <param name="port">The port.</param>
        public RedisSender(string name, string host, int port) : base(name, host, port) { }

        /// <summary>
        /// Releases all connections so the retried Send gets a new client.
        /// </summary>
        void Resend<TCommand>(TCommand command)
            where TCommand : class {
            this.Reconnect();
            this.Send(command);
        }
        /// <summary>
        /// Sends a one-way command and waits up to 10 s for the receiver's acknowledgement. An
        /// empty reply, or no reply within that time, returns normally. A non-empty reply is a
        /// RedisError and is thrown as RedisFaultException.
        /// </summary>
        public void Send<TCommand>(TCommand cmd)
            where TCommand : class {
            try {
                var commandID = Guid.NewGuid().ToString();
                var send = cmd as IRedisCommand;
                send.Pattern = RedisPatternType.OneWay;
                // Must equal the key used by RedisReceiver.Register<TCommand>.
                send.Key = typeof(TCommand).Name;
                send.CommandID = commandID;
                Connection.RPush(_requestName, send.Serialize());

                var messages = Connection.BRPop(commandID, (int)Timeout.TotalSeconds);
                var responseData = (messages != null && messages.Length > 0) ? messages[1] : null;
                // Deletes the per-call reply list so it does not remain in Redis after the call.
                Connection.Del(commandID);
                if(responseData != null && responseData.Length > 0) {
                    var responseException = responseData.Deserialize<RedisError>();
                    throw new RedisFaultException(responseException);
                }
            } catch(ObjectDisposedException) {
                this.Resend(cmd);
            }
        }
        /// <summary>
        /// Sends a request and blocks up to 10 s for the typed reply on the GUID list. It throws
        /// TimeoutException when nothing arrives in that time.
        /// </summary>
        public TResponse Send<TRequest, TResponse>(TRequest req)
            where TRequest : class
            where TResponse : class {
            var commandID = Guid.NewGuid().ToString();
            var send = req as IRedisCommand;
            send.IsAsync = false;
            send.Pattern = RedisPatternType.RequestResponse;
            send.CommandID = commandID;
            send.Key = typeof(TRequest).Name + typeof(TResponse).Name;
            Connection.RPush(_requestName, send.Serialize());
            var messages = Connection.BRPop(commandID, (int)Timeout.TotalSeconds);
            Connection.Del(commandID);
            if(messages == null)
                throw new TimeoutException(string.Format("No reply to {0} within {1}", send.Key, Timeout));
            var response = messages[1].Deserialize<IRedisCommandReply>();
            // RedisCommandReply is the receiver's error wrapper, so getting one means the handler
            // threw.
            if(response is RedisCommandReply)
                throw new RedisFaultException((response as RedisCommandReply).Exception);
            return response as TResponse;
        }
    }
}
