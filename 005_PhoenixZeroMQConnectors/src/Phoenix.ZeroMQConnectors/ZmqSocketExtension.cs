/*
 * Receive helpers for ZmqSocket. Without a timeout the wait is TimeSpan.MaxValue, which blocks
 * until a frame arrives, and the int overload takes milliseconds.
 */
using System;
using System.Runtime.ExceptionServices;
using ZeroMQ;

namespace Phoenix.ZeroMQConnectors
{
    public static class ZmqSocketExtension
    {
        [HandleProcessCorruptedStateExceptions]
        public static byte[] Recv(this ZmqSocket socket, TimeSpan? timeout = null)
        {
            int size;
            return socket.Receive(null, timeout ?? TimeSpan.MaxValue, out size);
        }

        [HandleProcessCorruptedStateExceptions]
        public static byte[] Recv(this ZmqSocket socket, int timeout)
        {
            // For example, 5000 becomes a five-second wait.
            return Recv(socket, TimeSpan.FromMilliseconds(timeout));
        }
    }
}
