/*
 * Serializable error payload holding an exception's full ToString text, including its stack trace.
 * A null exception leaves Message null.
 */
using System;

namespace Phoenix.ZeroMQConnectors
{
    public class ZeroMQError
    {
        public ZeroMQError() {}
        public ZeroMQError(Exception ex)
        {
            if (ex != null)
            {
                Message = ex.ToString();
            }

        }
        public string Message { get; set; }
    }
}
