using System;

namespace Remoting
{
    /// <summary>
    /// Method used for deserializing a byte array back into its request/response class
    /// </summary>
    /// <param name="type"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public delegate object DeserializeFunc(Type type, byte[] bytes);
}
