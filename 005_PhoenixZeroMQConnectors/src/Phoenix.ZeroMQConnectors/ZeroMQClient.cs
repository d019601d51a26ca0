/*
 * Request-reply client over a REQ socket. Each request is wrapped in a ZeroMQCommand whose ID
 * names the request and response types. The command is sent, and the client waits up to Timeout
 * for a MessageShark-encoded response from the server.
 */
using System;

namespace Phoenix.ZeroMQConnectors
{
    using ZeroMQ;

    public sealed class ZeroMQClient : ZeroMQBase
    {
        protected override SocketType SocketType
        {
            get { return SocketType.REQ; }
        }

        public ZeroMQClient(string address) : base(address)
        {            
        }

        public TResponse Send<TRequest, TResponse>(TRequest request)
            where TRequest : IZeroMQRequest
            where TResponse : class, IZeroMQResponse
        {
            var cmdBuf = new ZeroMQCommand(request, typeof(TResponse).Name).Serialize();
            Socket.Send(cmdBuf);
            // A null result means the five-second Timeout passed with no reply.
            var bytes = Socket.Recv(Timeout);
            if (bytes == null)
            {
                // A REQ socket cannot send again until it receives, so the socket is rebuilt
                // before the TimeoutException is thrown.
                Reconnect();
                throw new TimeoutException(string.Format("No response from {0} within {1}", _address, Timeout));
            }
            // The reply is deserialized as the interface and then cast, so a reply of a different
            // concrete type yields null.
            return bytes.Deserialize<IZeroMQResponse>() as TResponse;            
        }                
    }
}
