/*
 * Turns message objects into the byte arrays stored in Redis lists and back again. Strings are
 * stored as raw UTF-8 bytes and every other type goes through MessageShark. A null object
 * serializes to null.
 */
namespace Phoenix.RedisConnectors {
    using System;
    using System.Text;
    using MessageShark;

    static class SerializationExtension {
        static readonly Type StringType = typeof(string);
        static readonly Encoding UTF8 = Encoding.UTF8;
        public static byte[] Serialize<T>(this T obj) where T : class {
            if(obj == null) return null;
            if(typeof(T) == StringType) {
                var str = obj as string;
                var cntByte = UTF8.GetByteCount(str);
                var buf = new byte[cntByte];
                UTF8.GetBytes(str, 0, cntByte, buf, 0);
                return buf;
            } else
                return MessageSharkSerializer.Serialize<T>(obj);
        }
        public static T Deserialize<T>(this byte[] buffer) where T : class {
            if(typeof(T) == StringType) {
                return UTF8.GetString(buffer) as T;
            } else
                return MessageSharkSerializer.Deserialize<T>(buffer);
        }
    }
}
