using System;
using System.IO;

namespace MagHubShared.Serialization
{
    /// <summary>
    /// Packs and unpacks hub messages
    /// </summary>
    public interface ISerializer
    {
        byte[] Pack(object item);
        byte[] Pack(Type type, object item);
        T Unpack<T>(byte[] buffer);
        object Unpack(Type t, byte[] data);
        T Unpack<T>(Stream stream);
    }
}
