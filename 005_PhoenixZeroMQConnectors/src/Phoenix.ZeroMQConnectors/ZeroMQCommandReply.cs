/*
 * Reply type that carries an error from a failed handler. Register maps it onto
 * IZeroMQCommandReply in MessageShark once, so that interface-typed serialization can produce and
 * read it.
 */
using System;
using MessageShark;

namespace Phoenix.ZeroMQConnectors
{
    public class ZeroMQCommandReply : IZeroMQCommandReply
    {
        public ZeroMQError Exception { get; set; }

        public static void Register()
        {
            // The check keeps the registration from being repeated when several static
            // constructors call it.
            if (!MessageSharkSerializer.IsTypeRegisterFor<IZeroMQCommandReply>(typeof(ZeroMQCommandReply)))
            {
                MessageSharkSerializer.RegisterTypeFor<IZeroMQCommandReply>(typeof(ZeroMQCommandReply), 255);
            }
        }
    }
}
