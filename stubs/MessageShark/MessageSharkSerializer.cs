// Stand-in for MessageShark (not served by NuGet): only the members the connectors call.
// Public properties are encoded by Newtonsoft.Json; a value declared as an interface goes as
// [tag, value] with the tag registered for its type under that interface.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MessageShark
{
    public static class MessageSharkSerializer
    {
        static readonly Dictionary<Type, Dictionary<Type, int>> _tags = new Dictionary<Type, Dictionary<Type, int>>();
        static readonly JsonSerializer _json = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new Resolver() });

        public static void RegisterTypeFor<TInterface>(Type type, int tag)
        {
            lock (_tags)
            {
                Dictionary<Type, int> tags;
                if (!_tags.TryGetValue(typeof(TInterface), out tags))
                    _tags[typeof(TInterface)] = tags = new Dictionary<Type, int>();
                tags[type] = tag;
            }
        }

        public static bool IsTypeRegisterFor<TInterface>(Type type)
        {
            lock (_tags)
            {
                Dictionary<Type, int> tags;
                return _tags.TryGetValue(typeof(TInterface), out tags) && tags.ContainsKey(type);
            }
        }

        public static byte[] Serialize<T>(T obj)
        {
            var writer = new StringWriter();
            using (var json = new JsonTextWriter(writer))
            {
                if (typeof(T).IsInterface)
                    new InterfaceConverter(typeof(T)).WriteJson(json, obj, _json);
                else
                    _json.Serialize(json, obj, typeof(T));
            }
            // The buffer holds UTF-8 JSON text in this stub, not MessageShark's binary format, so
            // buffers written by the real library can't be read here.
            return Encoding.UTF8.GetBytes(writer.ToString());
        }

        public static T Deserialize<T>(byte[] buffer)
        {
            using (var json = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(buffer))))
            {
                if (typeof(T).IsInterface)
                {
                    json.Read();
                    return (T)new InterfaceConverter(typeof(T)).ReadJson(json, typeof(T), null, _json);
                }
                return _json.Deserialize<T>(json);
            }
        }

        class Resolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (property.PropertyType.IsInterface)
                    property.Converter = new InterfaceConverter(property.PropertyType);
                return property;
            }
        }

        class InterfaceConverter : JsonConverter
        {
            readonly Type _declared;

            public InterfaceConverter(Type declared)
            {
                _declared = declared;
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == _declared;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }
                int tag;
                if (!Tags().TryGetValue(value.GetType(), out tag))
                    throw new InvalidOperationException(string.Format("{0} is not registered for {1}", value.GetType(), _declared));
                writer.WriteStartArray();
                writer.WriteValue(tag);
                serializer.Serialize(writer, value, value.GetType());
                writer.WriteEndArray();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                reader.Read();
                var tag = Convert.ToInt32(reader.Value);
                reader.Read();
                Type type = null;
                foreach (var item in Tags())
                    if (item.Value == tag) type = item.Key;
                if (type == null)
                    throw new InvalidOperationException(string.Format("No type is registered for {0} with tag {1}", _declared, tag));
                var value = serializer.Deserialize(reader, type);
                reader.Read();
                return value;
            }

            Dictionary<Type, int> Tags()
            {
                lock (_tags)
                {
                    Dictionary<Type, int> tags;
                    return _tags.TryGetValue(_declared, out tags) ? new Dictionary<Type, int>(tags) : new Dictionary<Type, int>();
                }
            }
        }
    }
}
