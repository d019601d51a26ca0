/*
 * Abstract base for every connector. It owns one socket and caches one ZeroMQ context per managed
 * thread. The constructor stores the address, sets the context pool size and connects at once.
 * Connecting goes through the virtual SetupSocket and then Setup, which subclasses override to
 * bind or to skip socket creation. Because of this, derived-class fields assigned in their own
 * constructors are still unset while Setup runs. Reconnect tears everything down and repeats the
 * connect. Dispose releases the socket and contexts once and marks the instance closed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using ZeroMQ;

namespace Phoenix.ZeroMQConnectors
{
    public abstract class ZeroMQBase : IDisposable
    {
        /// <summary>
        /// Milliseconds behind Timeout.
        /// </summary>
        private const int TIMEOUT = 5000;
        private const int RETRY_COUNT = 10;
        /// <summary>
        /// Keyed by managed thread id. Context fills this cache lazily, one entry per calling
        /// thread.
        /// </summary>
        protected ConcurrentDictionary<int, ZmqContext> _contexts;
        protected ZmqSocket _socket;
        protected string _address;
        protected bool _disposed;
        protected int _poolSize;
        protected abstract SocketType SocketType { get; }

        /// <summary>
        /// Five seconds. Client and sender receives pass this value, and a wait that runs out
        /// returns null.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(TIMEOUT);

        public ZeroMQBase(string address)
        {
            _address = address;
            // For example, 8 logical processors give each context a thread pool size of 32.
            _poolSize = Environment.ProcessorCount*4;
            Connect(address);
        }

        protected virtual ZmqSocket Socket
        {
            get
            {
                return _socket;
            }
        }

        public ZmqContext Context
        {
            get
            {
                ZmqContext context;
                var id = System.Threading.Thread.CurrentThread.ManagedThreadId;
                if (_contexts == null)
                {
                    _contexts = new ConcurrentDictionary<int, ZmqContext>();
                }
                // A context is rebuilt when it is missing, null or has a zero handle. After
                // Release clears the cache, the next access on any thread therefore builds a fresh
                // context.
                if (!_contexts.TryGetValue(id, out context) || context == null || (context != null && context.ContextHandle == IntPtr.Zero))
                {
                    context = ZmqContext.Create();
                    context.ThreadPoolSize = _poolSize;
                    _contexts[id] = context;
                }
                return context;
            }
        }

        /// <summary>
        /// Clears the disposed flag before setup, so a reconnect counts as open again. Each failure
        /// is written to the event log under a source named for its exception kind and is then
        /// rethrown.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void Connect(string address)
        {
            try
            {
                _disposed = false;
                SetupSocket(address);
            }
            catch (SEHException seh)
            {
                EventLog.WriteEntry("ZeroMQ-Server-Connect-SEH", seh.ToString());
                throw;
            }
            catch (COMException com)
            {
                EventLog.WriteEntry("ZeroMQ-Server-Connect-COM", com.ToString());
                throw;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("ZeroMQ-Server-Connect", ex.ToString());
                throw;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void SetupSocket(string address)
        {
            _socket = Context.CreateSocket(SocketType);
            // Zero linger makes closing the socket drop unsent messages instead of waiting for
            // them.
            _socket.Linger = TimeSpan.FromMilliseconds(0);
            Setup(address);
        }

        /// <summary>
        /// Does nothing once the instance is disposed. Otherwise it releases the socket and
        /// contexts and connects again to the stored address. A failure is only logged, never
        /// thrown, so callers continue without knowing whether the reconnect worked.
        /// </summary>
        protected void Reconnect()
        {
            try
            {
                if (_disposed)
                {
                    return;
                }
                Release();
                Connect(_address);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("ZeroMQ-Server-Reconnect", ex.ToString());
            }
        }

        /// <summary>
        /// By default the socket connects. REP and SUB subclasses override this to bind instead.
        /// </summary>
        protected virtual void Setup(string address)
        {
            _socket.Connect(address);
        }

        public bool IsClosed { get { return _disposed; } }

        /// <summary>
        /// Disposes the socket, then terminates and disposes every cached context, swallowing each
        /// error. The finally block nulls the socket and empties the cache so the next Context read
        /// creates new contexts.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Release()
        {
            try
            {
                if (Socket != null)
                {
                    Socket.Dispose();
                }
                if (_contexts != null)
                {
                    foreach (var context in _contexts)
                    {
                        try
                        {
                            if (context.Value != null)
                            {
                                context.Value.Terminate();
                                context.Value.Dispose();
                            }
                        }
                        catch (COMException) { }
                        catch (SEHException) { }
                        catch { }
                    }                    
                }
            }
            catch (SEHException) { }
            catch (COMException) { }
            catch { }
            finally
            {
                _socket = null;
                _contexts.Clear();
            }
        }

        #region IDisposable Members

        /// <summary>
        /// The finalizer path also runs Release, for an instance that was never disposed.
        /// </summary>
        ~ZeroMQBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Release runs at most once because of the disposed flag. The explicit path suppresses the
        /// finalizer so it does not release a second time.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
            Release();
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
