/*
 * Converts objects to bytes and back for every connector. Strings are encoded directly as UTF-8,
 * and every other class goes through MessageShark, so both ends must use the same T for a given
 * payload.
 */
using System;
using System.Text;

namespace Phoenix.ZeroMQConnectors
{    
    internal static class SerializationExtension
    {
        static readonly Type StringType = typeof(string);
        static readonly Encoding UTF8 = Encoding.UTF8;
        
        public static byte[] Serialize<T>(this T obj) where T : class
        {
            // A null object yields a null buffer, not an empty array.
            if (obj == null)
            {
                return null;
            }
            // The check uses the static type T, not the runtime type, so a string passed with T =
            // object goes through MessageShark instead of UTF-8.
            if (typeof (T) == StringType)
            {
                var str = obj as string;
                var count = UTF8.GetByteCount(str);
                var bytes = new byte[count];
                UTF8.GetBytes(str, 0, count, bytes, 0);
                return bytes;
            }
            return MessageShark.MessageSharkSerializer.Serialize(obj);
        }

        public static T Deserialize<T>(this byte[] buffer) where T : class
        {
            // The decoding path is chosen only by the requested T, which must match the T used
            // when the buffer was serialized.
            if (typeof(T) == StringType)
            {
                return UTF8.GetString(buffer) as T;
            }
            return MessageShark.MessageSharkSerializer.Deserialize<T>(buffer);
        }
    }
}
