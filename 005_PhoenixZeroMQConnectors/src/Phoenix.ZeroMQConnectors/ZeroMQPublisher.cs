/*
 * Broadcast sender over a PUB socket that connects to the address, where a subscriber has bound.
 * Each message is serialized through SerializationExtension and sent as one frame.
 */
using System.Collections.Concurrent;

namespace Phoenix.ZeroMQConnectors
{
    using ZeroMQ;

    public sealed class ZeroMQPublisher<TMessage> : ZeroMQBase 
        where TMessage : class 
    {        
        #region constructor

        public ZeroMQPublisher(string address) : base(address)
        {            
        }        

        #endregion

        protected override SocketType SocketType
        {
            get { return SocketType.PUB; }
        }

        #region Methods

        public void Send(TMessage message)
        {           
            // A PUB socket drops messages when no subscriber is connected, so this call neither
            // waits nor reports delivery.
            Socket.Send(message.Serialize());
        }        

        #endregion
    }
}
