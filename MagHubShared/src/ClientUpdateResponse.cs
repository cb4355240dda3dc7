/*
 * Records the outcome of one client update: the unique ID it concerns, whether it was sent, and
 * the local time the record was created.
 */
using System;

namespace MagHubShared
{
    public class ClientUpdateResponse
    {
        public DateTime Timestamp { get; private set; }

        public string UniqueID { get; private set; }

        public bool SentSuccessfully { get; private set; }

        public ClientUpdateResponse(string uniqueID, bool success = false)
        {
            // Local time, not UTC, taken when the response object is built.
            this.Timestamp = DateTime.Now;
            this.UniqueID = uniqueID;
            this.SentSuccessfully = success;
        }
    }
}
