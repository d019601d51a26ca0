/*
 * Envelope sent by the client and read by the server. It holds the request and an ID made of the
 * request type name followed by the response type name, which selects the server's handler.
 */
using System;

namespace Phoenix.ZeroMQConnectors
{
    [Serializable]
    public class ZeroMQCommand
    {
        public IZeroMQRequest Request { get; set; }
        public String ID { get; set; }

        public ZeroMQCommand() {}

        public ZeroMQCommand(IZeroMQRequest request, string responseTypeName)
        {
            Request = request;
            // For example, request type Ping with response type Pong gives the ID "PingPong".
            ID = request.GetType().Name + responseTypeName;
        }
    }
}
