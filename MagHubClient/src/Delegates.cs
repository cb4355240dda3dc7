/*
 * Two delegate types: an async message handler that returns a bool, and a lookup of sync requests
 * by a unique id string.
 */
using System.Threading.Tasks;
using MagHubShared.Messaging.Messages.MagnetoMessages;

namespace MagHubClient {
	public delegate Task<bool> AsyncMessageReceivedHandler(object message);

	public delegate CerebroSessionSyncRequest[] GetCerebroSessionSyncRequests(string magnetoUniqueId);
}
