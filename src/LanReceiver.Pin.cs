using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Bellalia;

internal sealed partial class LanReceiver
{
    /// <summary>At most this many PIN exchanges start within one PIN lifetime.</summary>
    private const int MaxPinAttempts = 3;

    /// <summary>
    /// Runs the host side of a nearby PIN pairing. It only proceeds while "Show my code" has an
    /// offer armed, and the offer's approval decides whether the other device is accepted.
    /// </summary>
    private async Task AcceptNearbyPin(NetworkStream stream, string line, IPAddress address)
    {
        PinOffer? offer;
        lock (gate)
        {
            offer = pinOffer;
            while (pinAttempts.Count > 0 && Stopwatch.GetElapsedTime(pinAttempts.Peek()) >= NearbyPin.Lifetime)
                pinAttempts.Dequeue();
            if (offer is null || pinAttempts.Count >= MaxPinAttempts)
                return;
            pinAttempts.Enqueue(Stopwatch.GetTimestamp());
            MarkActivity();
        }
        using CancellationTokenSource approval = CancellationTokenSource.CreateLinkedTokenSource(offer.Cancellation, stop.Token);
        await NearbyPin.Accept(stream, line, address, Code, () => ReservePairing(null!, acceptingPin: true),
            offer.Approve, approval.Token, SetPair, stop.Token).ConfigureAwait(false);
    }
}
