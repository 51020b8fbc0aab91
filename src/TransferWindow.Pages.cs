/*
 * Resolves a nearby peer's capabilities, requires PIN support, then passes the resolved endpoint
 * and a code prompt to the app to connect; also declares history-filter and page enums.
 */
namespace Bellalia;

internal sealed partial class TransferWindow : Form
{
	private async Task ConnectPeerAsync(NearbyPeer device, CancellationToken cancellation)
	{
		SetNotice($"Finding {device.Name}…");
		var pairingPeer = await WindowsDnsSd.ResolveCapabilities(device, cancellation);
		// A null result and a peer without PIN support both throw here, so a connection is never
		// attempted without 6-digit code pairing.
		if (pairingPeer?.SupportsPin != true)
			throw new InvalidDataException("On the other device, choose Show 6-digit code, then try pairing again.");
		EnsureWirelessAccess();
		await app.ConnectNearby(pairingPeer.Endpoint, AskCode, cancellation);
	}

	private enum HistoryFilter
	{
		All = 0,
		Sent = 1,
		Received = 2,
	}

	private enum Page
	{
		Home = 0,
		Send = 1,
		Receive = 2,
		Activity = 3,
		Account = 4,
		Help = 5,
	}
}
