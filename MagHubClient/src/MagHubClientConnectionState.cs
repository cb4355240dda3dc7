/*
 * Lists four client connection stages as byte values, each with a display name for showing that
 * stage.
 */
using System.ComponentModel.DataAnnotations;

namespace MagHubClient {
	public enum MagHubClientConnectionState : byte {
		[Display(Name = "Not Connected")]
		NotConnected = 0,
		[Display(Name = "Connecting")]
		AttemptingConnection = 1,
		[Display(Name = "Syncing Data")]
		SyncingData = 2,
		[Display(Name = "Connected")]
		ConnectionEstablished = 3,
	}
}
