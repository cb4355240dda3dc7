/*
 * Attribute that tags a class with a root message type and a one-byte subtype (0 to 255); both are
 * readonly fields fixed by the constructor.
 */
using MagHubShared.Serialization;
using System;
using System.Reflection;

namespace MagHubShared.Messaging
{
    [Obfuscation(ApplyToMembers = true)]
    public class MagHubMessageTypeAttribute : Attribute
    {
        public readonly MagHubMessageRootType MessageType;
        public readonly byte MessageSubType;

        public MagHubMessageTypeAttribute(MagHubMessageRootType messageType, byte messageSubType)
        {
            MessageType = messageType;
            MessageSubType = messageSubType;
        }
    }
}
