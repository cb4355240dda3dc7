/*
 * Attribute holding one description string, set only by its constructor; it may be placed only on
 * classes, at most once each.
 */
using System;

namespace MagHubShared.Messaging.Messages
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class MessageDescriptionAttribute : Attribute
    {
        public string Description { get; private set; }

        public MessageDescriptionAttribute(string description)
        {
            Description = description;
        }
    }
}
