using System;

namespace MagHubShared
{
    /// <summary>
    /// Exception Type for messages that come in out of sequence
    /// allows the codes to filter and handle OOO messages differently than other exceptions
    /// </summary>
    public class OutOfOrderMessageException : Exception
    {
        /// <summary>
        /// The message is the prefix plus sender. A null sender leaves just the prefix.
        /// </summary>
        public OutOfOrderMessageException(string sender) : base("Out of order message: " + sender)
        {

        }
    }
}
