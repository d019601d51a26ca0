/*
 * Exception raised for connector failures such as a missing handler, a failed socket setup or an
 * error reported by the remote side.
 */
using System;

namespace Phoenix.ZeroMQConnectors
{
    public class ZeroMQFaultException : Exception
    {
        public ZeroMQFaultException()
        {
        }

        public ZeroMQFaultException(string message) : base(message)
        {
        }

        public ZeroMQFaultException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Uses the remote error's text as the message. A null error throws NullReferenceException
        /// while the Message argument is being read.
        /// </summary>
        public ZeroMQFaultException(ZeroMQError error) : this(error.Message)
        {
        }
    }
}
