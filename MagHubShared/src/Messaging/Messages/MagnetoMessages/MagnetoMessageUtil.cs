/*
 * Reads the MessageDescription attribute from the message's runtime type, and returns null when
 * the type has none, as SyncSessionRequestMessage does.
 */
using System.Reflection;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    public static class MagnetoMessageUtil
    {
        public static string GetMessageDescription(object magnetoMessage)
        {
            return magnetoMessage.GetType().GetTypeInfo().GetCustomAttribute<MessageDescriptionAttribute>()?.Description;
        }
    }
}
