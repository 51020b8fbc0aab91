/*
 * Runs LanReceiver and LanWire against each other over the local network to check sealed-package
 * delivery, token proof, pairing and unpairing, and nearby PIN exchange with its attempt limits.
 * Each test makes receivers through Receiver, each with its own folder and a new secret. Package
 * writes a patterned file and seals it for a given pairing code. Dispose releases every receiver
 * the test made and then deletes the shared temp folder with everything in it.
 */
using System.IO;
using System.Net;
using Bellalia;
using Xunit;

namespace Bellalia.Tests;

/// <summary>Runs the real receiver; tools/test starts the tests inside a network namespace with a private address.</summary>
public sealed class WirelessTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder and tests
    /// don't share files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "bellalia-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<LanReceiver> receivers = [];

    public void Dispose()
    {
        foreach (LanReceiver receiver in receivers) receiver.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Each receiver's folder is numbered by how many receivers this test has already made, so
    /// several receivers in one test stay apart; a missing ready callback becomes a no-op.
    /// </summary>
    private LanReceiver Receiver(Action? ready = null)
    {
        LanReceiver receiver = new(Path.Combine(folder, "r" + receivers.Count), PairingCode.NewSecret(), ready ?? (() => { }));
        receivers.Add(receiver);
        return receiver;
    }

    private async Task<TransferFile> Package(PairingCode code, string name, int size)
    {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(folder);
        // The bytes run 0..255 and repeat, so the restored copy can be compared byte for byte with
        // this original.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(index => (byte)index).ToArray());
        return await TransferPackage.Seal(TransferFile.FromPath(path), Path.Combine(folder, "sealed"), code, CancellationToken.None);
    }

    [Fact]
    public async Task SentPackageArrivesOnceAndRestores()
    {
        // The ready callback is counted with Interlocked so the increment is atomic.
        int ready = 0;
        LanReceiver receiver = Receiver(() => Interlocked.Increment(ref ready));
        TransferFile package = await Package(receiver.Code, "photo.png", 200_000);
        long size = new FileInfo(package.Path).Length;
        string id = Guid.NewGuid().ToString("N");

        await LanWire.Send(receiver.Code.Local!, package, size, id, _ => { }, CancellationToken.None);
        Assert.True(receiver.HasPending);
        // A resend of the same id is confirmed but taken only once.
        await LanWire.Send(receiver.Code.Local!, package, size, id, _ => { }, CancellationToken.None);
        Assert.Equal(1, ready);

        List<TransferFile> verified = [];
        // Restores with pendingOnly set and collects every file handed to the verified callback,
        // which must match the returned list.
        IReadOnlyList<TransferFile> restored = await receiver.Restore(Path.Combine(folder, "inbox"), new Progress<TransferProgressSnapshot>(),
            CancellationToken.None, pendingOnly: true, verified.Add);
        Assert.Equal("photo.png", Assert.Single(restored).Name);
        Assert.Equal(restored, verified);
        Assert.False(receiver.HasPending);
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "photo.png")), File.ReadAllBytes(restored[0].Path));
        // Once the package is restored it is no longer pending, so a second restore finds nothing.
        Assert.Empty(await receiver.Restore(Path.Combine(folder, "inbox"), new Progress<TransferProgressSnapshot>(), CancellationToken.None, pendingOnly: true));
    }

    [Fact]
    public async Task WrongProofAndForeignPackageAreRefused()
    {
        LanReceiver receiver = Receiver();
        TransferFile package = await Package(receiver.Code, "a.bin", 10);
        long size = new FileInfo(package.Path).Length;
        // Same address and port with a fresh random token, so the proof is wrong.
        LanEndpoint wrong = receiver.Code.Local! with { Token = PairingCode.NewSecret() };
        await Assert.ThrowsAnyAsync<IOException>(() =>
            LanWire.Send(wrong, package, size, Guid.NewGuid().ToString("N"), _ => { }, CancellationToken.None));
        Assert.False(receiver.HasPending);

        // A package sealed for another code is taken off the wire but fails verification.
        TransferFile foreign = await Package(new PairingCode(PairingCode.NewSecret()), "b.bin", 10);
        await LanWire.Send(receiver.Code.Local!, foreign, new FileInfo(foreign.Path).Length, Guid.NewGuid().ToString("N"), _ => { }, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            receiver.Restore(Path.Combine(folder, "inbox"), new Progress<TransferProgressSnapshot>(), CancellationToken.None));
        // The failed verification still clears the pending package.
        Assert.False(receiver.HasPending);
    }

    [Fact]
    public async Task CheckPairAndUnpair()
    {
        LanReceiver host = Receiver();
        LanReceiver client = Receiver();
        Assert.True(await LanWire.Check(host.Code.Local!, CancellationToken.None));
        Assert.False(await LanWire.Check(host.Code.Local! with { Token = PairingCode.NewSecret() }, CancellationToken.None));

        // Connect records the client's code as the host's paired code.
        await LanWire.Connect(host.Code.Local!, client.Code, CancellationToken.None);
        Assert.Equal(client.Code, host.PairedCode);
        // Another device can't pair while one is connected.
        LanReceiver third = Receiver();
        await Assert.ThrowsAnyAsync<IOException>(() => LanWire.Connect(host.Code.Local!, third.Code, CancellationToken.None));

        await LanWire.Disconnect(host.Code.Local!, client.Code.Local!.Address, CancellationToken.None);
        // The host stops listening just after it has replied.
        await AccountTests.WaitFor(() => host.VisibleCode is null);
        Assert.Null(host.PairedCode);
        Assert.Null(host.VisibleCode);
    }

    [Fact]
    public async Task NearbyPinPairsWithTheRightPinOnly()
    {
        LanReceiver host = Receiver();
        LanReceiver client = Receiver();
        IPEndPoint endpoint = new(host.Code.Local!.Address, host.Code.Local.Port);

        // Without an armed offer the host refuses the exchange.
        await Assert.ThrowsAnyAsync<IOException>(() =>
            NearbyPin.Connect(endpoint, client.Code, (_, _) => Task.FromResult<string?>("000000"), CancellationToken.None));

        TaskCompletionSource<string> shown = new();
        List<int> remaining = [];
        using CancellationTokenSource stop = new(TimeSpan.FromSeconds(30));
        // Arms an offer for at most 30 seconds; the host callback publishes each PIN it shows
        // through shown.
        Task armed = host.ArmNearbyPin((pin, _) => { shown.TrySetResult(pin); return Task.FromResult(true); }, stop.Token);
        // Each guess is the shown PIN plus one, with 999999 wrapping to 000000, so it is always
        // wrong; the client is told 3, 2 and then 1 attempts left before the exchange fails.
        await Assert.ThrowsAsync<InvalidDataException>(() => NearbyPin.Connect(endpoint, client.Code, async (left, _) =>
        {
            remaining.Add(left);
            return ((int.Parse(await shown.Task) + 1) % 1_000_000).ToString("D6");
        }, CancellationToken.None));
        Assert.Equal([3, 2, 1], remaining);
        Assert.Null(host.PairedCode);

        // A fresh source waits for the PIN shown for this new exchange, and the right guess pairs
        // both sides.
        shown = new();
        PairingCode paired = await NearbyPin.Connect(endpoint, client.Code, async (_, _) => await shown.Task, CancellationToken.None);
        Assert.Equal(host.Code, paired);
        Assert.Equal(client.Code, host.PairedCode);
        // The armed offer's task completes after the pairing.
        await armed;
    }

    [Fact]
    public async Task OnlyThreePinExchangesStartWithinOnePinLifetime()
    {
        LanReceiver host = Receiver();
        LanReceiver client = Receiver();
        IPEndPoint endpoint = new(host.Code.Local!.Address, host.Code.Local.Port);
        using CancellationTokenSource stop = new(TimeSpan.FromSeconds(30));
        // The offer is left running and is ended by cancelling stop at the end of the test.
        _ = host.ArmNearbyPin((_, _) => Task.FromResult(true), stop.Token);
        // Every guess is "x", so each of these three exchanges ends in InvalidDataException.
        for (int attempt = 0; attempt < 3; attempt++)
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                NearbyPin.Connect(endpoint, client.Code, (_, _) => Task.FromResult<string?>("x"), CancellationToken.None));
        // The fourth exchange is closed before any key is sent back.
        await Assert.ThrowsAnyAsync<IOException>(() =>
            NearbyPin.Connect(endpoint, client.Code, (_, _) => Task.FromResult<string?>("x"), CancellationToken.None));
        stop.Cancel();
    }
}
