/*
 * Represents a rejected stream connection in two forms. One is an exception that holds the result
 * code and uses the base exception Message as its rejection text. The other is a plain object that
 * JSON text is parsed into.
 */
using System;

namespace MagHubShared
{
    public class ClientRejectedException : Exception
    {
        public StreamConnectionResult Reason { get; private set; }
        public string RejectionMessage => this.Message;
        public long? LastMessageID { get; set; }

        public ClientRejectedException(StreamConnectionResult result, string rejectionMessage) : base(rejectionMessage)
        {
            this.Reason = result;
        }
    }

    public class ClientRejectionMessage
    {
        public StreamConnectionResult Reason { get; set; }
        public string Message { get; set; }

        public static ClientRejectionMessage TryDeserializeJson(string json)
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ClientRejectionMessage>(json);
            }
            catch
            {
                // Any parse error yields null instead of an exception, so callers must check for
                // null.
                return null;
            }
        }
    }
}
