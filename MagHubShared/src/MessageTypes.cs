using MagHubShared.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace MagHubShared
{
    /// <summary>
    /// binary encoding type
    /// </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public struct MagHubMessageTypesHeader
    {
        /// <summary>
        /// enumeration of allowed classes of messages
        /// </summary>
        public readonly MagHubMessageRootType RootType;

        /// <summary>
        /// specific message id for root type
        /// </summary>
        public readonly byte SubType;

        /// <summary>
        /// create a message IDs struct
        /// </summary>
        /// <param name="rootType">root type enumeration</param>
        /// <param name="subType">sub type within root type</param>
        public MagHubMessageTypesHeader(MagHubMessageRootType rootType, byte subType)
        {
            this.RootType = rootType;
            this.SubType = subType;
        }
    }

    /// <summary>
    /// Defines a binary encoding mapping from control messages to actual CLR types.
    /// </summary>
    /// <remarks>
    /// maps from (rootType, messageType) to (MessageType, MessageDataType)
    /// </remarks>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public static class TypeMapping
    {
        /// <summary>
        /// Keyed by (root type, subtype). Item2 is null when the message class has a non-generic
        /// base type.
        /// </summary>
        public static readonly ReadOnlyDictionary<(MagHubMessageRootType, byte), (Type /* message type */, Type /* data type (optional) */)> MessageTypeTree;
        public static readonly ReadOnlyDictionary<Type, MagHubMessageTypesHeader> ReverseMessageTypeTree;
        /// <summary>
        /// The value is the subtype only, not the root type. A data type registered under two root
        /// types keeps whichever was scanned last.
        /// </summary>
        public static readonly ReadOnlyDictionary<Type, byte> ReverseMessageDataTypeTree;

        /// <summary>
        /// Runs once, on first use of TypeMapping. Only this assembly is scanned for
        /// MagHubMessageTypeAttribute. If this throws, every later use of TypeMapping throws
        /// TypeInitializationException.
        /// </summary>
        static TypeMapping()
        {
            var candidates = typeof(TypeMapping)
                .GetTypeInfo()
                .Assembly
                .GetTypes()
                .Select(t => new { Type = t, Attribute = t.GetTypeInfo().GetCustomAttribute<MagHubMessageTypeAttribute>() })
                .Where(t => t.Attribute != null);

            var msgTypeTree = new Dictionary<(MagHubMessageRootType, byte), (Type, Type)>();
            var reverseMsgTypeTree = new Dictionary<Type, MagHubMessageTypesHeader>();
            var reverseMsgDataTypeTree = new Dictionary<Type, byte>();

            foreach (var candidate in candidates)
            {
                (Type, Type) genericDefParts = (candidate.Type, null);

                var ti = candidate.Type.GetTypeInfo();
                if (ti.BaseType.GetTypeInfo().IsGenericType)
                {
                    // The first defined generic argument in the type must be the message data type
                    genericDefParts.Item2 = ti.BaseType.GetTypeInfo().GenericTypeArguments[0];
                    reverseMsgDataTypeTree[genericDefParts.Item2] = candidate.Attribute.MessageSubType;
                }

                // A duplicate (root, subtype) pair overwrites the earlier entry with no error.
                // Which one wins depends on the order GetTypes returns.
                msgTypeTree[(candidate.Attribute.MessageType, candidate.Attribute.MessageSubType)] = genericDefParts;
                reverseMsgTypeTree.Add(candidate.Type, new MagHubMessageTypesHeader(candidate.Attribute.MessageType, candidate.Attribute.MessageSubType));
            }

            MessageTypeTree = new ReadOnlyDictionary<(MagHubMessageRootType, byte), (Type, Type)>(msgTypeTree);
            ReverseMessageTypeTree = new ReadOnlyDictionary<Type, MagHubMessageTypesHeader>(reverseMsgTypeTree);
            ReverseMessageDataTypeTree = new ReadOnlyDictionary<Type, byte>(reverseMsgDataTypeTree);
        }

        /// <summary>
        /// get message type
        /// </summary>
        /// <param name="messageRootType">root type id</param>
        /// <param name="messageSubType">message type id</param>
        /// <returns></returns>
        public static Type GetMessageType(MagHubMessageRootType messageRootType, byte messageSubType)
        {
            // Throws KeyNotFoundException for an unregistered pair. GetMessageDataType below does
            // the same.
            return MessageTypeTree[(messageRootType, messageSubType)].Item1;
        }

        /// <summary>
        /// get message data type
        /// </summary>
        /// <param name="messageRootType">root type id</param>
        /// <param name="messageSubType">message type id</param>
        /// <returns></returns>
        public static Type GetMessageDataType(MagHubMessageRootType messageRootType, byte messageSubType)
        {
            return MessageTypeTree[(messageRootType, messageSubType)].Item2;
        }

        public static MagHubMessageTypesHeader GetMessageTypeIDs<T>()
        {
            return ReverseMessageTypeTree[typeof(T)];
        }

        /// <summary>
        /// Uses the runtime type, so a subclass without the attribute is not found. A null msg
        /// throws.
        /// </summary>
        public static MagHubMessageTypesHeader GetMessageTypeIDs(object msg)
        {
            return ReverseMessageTypeTree[msg.GetType()];
        }
    }
}
