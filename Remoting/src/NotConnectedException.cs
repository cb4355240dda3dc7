/*
 * Exception for operations attempted without a connection. It can carry the target host, port and
 * message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Remoting
{
    public class NotConnectedException : Exception
    {
        /// <summary>
        /// Replaces the base Data with a fresh dictionary, which the four-argument constructor
        /// fills under the keys host, port and message.
        /// </summary>
        public override IDictionary Data { get; } = new Dictionary<string, object>();

        public NotConnectedException() { }
        public NotConnectedException(string message) : base(message) { }
        public NotConnectedException(string message, string host, long port, Message messageContents) : base(message)
        {
            Data["host"] = host;
            Data["port"] = port;
            Data["message"] = messageContents;
        }
        public NotConnectedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
