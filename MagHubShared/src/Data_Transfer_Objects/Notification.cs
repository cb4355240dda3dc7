/*
 * Bundles a notification's source, method name, source ID and untyped payload into readonly fields
 * that only the constructor sets, so an instance cannot change after it is created.
 */
namespace MagHubShared.Data_Transfer_Objects
{
    public class Notification
    {
        public readonly NotificationSource Source;
        public readonly object Data;

        public readonly string SourceID;
        public readonly string MethodName;

        public Notification(
            NotificationSource source,
            string methodName,
            string id,
            object data)
        {
            Source = source;
            SourceID = id;
            Data = data;
            MethodName = methodName;
        }
    }
}
