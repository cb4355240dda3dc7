/*
 * Thin MessagePack-backed ISerializer with one shared Instance; null items pack to null and a null
 * byte buffer unpacks to default(T).
 */
using System;
using MsgPack.Serialization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MessagePack;
using MessagePackSerializer = MessagePack.MessagePackSerializer;
using MagHubShared.Messaging;

namespace MagHubShared.Serialization
{
    public class Serializer : ISerializer
    {
        public static readonly ISerializer Instance = new Serializer();

        public byte[] Pack(object item)
        {
            // Uses the runtime type, so a derived object is packed with its own members rather
            // than the declared type's.
            return item == null ? null : MessagePackSerializer.NonGeneric.Serialize(item.GetType(), item);
        }

        public byte[] Pack(Type type, object item)
        {
            return item == null ? null : MessagePackSerializer.NonGeneric.Serialize(type, item);
        }

        public T Unpack<T>(byte[] buffer)
        {
            return buffer == null ? default(T) : MessagePackSerializer.Deserialize<T>(buffer);
        }

        public object Unpack(Type t, byte[] data)
        {
            // There is no null check here, unlike the generic byte overload; data goes straight to
            // MessagePack.
            return MessagePackSerializer.NonGeneric.Deserialize(t, data);
        }

        public T Unpack<T>(Stream stream)
        {
            return MessagePackSerializer.Deserialize<T>(stream);
        }
    }
}
