/*
 * Client record whose ID comes from one static counter shared by all instances.
 */
using System.Threading;

namespace Remoting
{
    public class ClientInfo
    {
        public int ID;
        public int NegotiatedAPI;
        public virtual System.Net.EndPoint EndPoint { get; set; }

        /// <summary>
        /// Interlocked.Increment returns the new value, so the first client gets ID 2, not 1. Past
        /// int.MaxValue it wraps to int.MinValue.
        /// </summary>
        static int NextID = 1;
        /// <summary>
        /// Generates a thread-safe unique Integer ID
        /// </summary>
        /// <returns></returns>
        int GetNextClientID() => Interlocked.Increment(ref NextID); 

        public ClientInfo()
        {
            ID = GetNextClientID();
        }
        public ClientInfo(int negotiatedAPI)
        {
            ID = GetNextClientID();
            NegotiatedAPI = negotiatedAPI;
        }
    }
}
