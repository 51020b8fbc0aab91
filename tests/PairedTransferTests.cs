/*
 * Tests PairedTransfer between this process and a Peer process in the bellalia-b network
 * namespace, which reports what it sees as CODE, PAIRED and RECEIVED lines. Other tests add a
 * second PairedTransfer in this process as the host, for nearby PIN pairing, paused receiving and
 * cable packages. Each test gets a new temporary folder with the device's state in its "a"
 * subfolder. Dispose disposes the device before deleting that folder.
 */
using System.IO;
using System.Net;
using Bellalia;
using Xunit;

namespace Bellalia.Tests;

/// <summary>Two devices, one per network namespace: this one and a Peer process in the other.</summary>
public sealed class PairedTransferTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "bellalia-tests-" + Guid.NewGuid().ToString("N"));
    private readonly PairedTransfer device;

    public PairedTransferTests()
    {
        Directory.CreateDirectory(folder);
        device = new PairedTransfer(Path.Combine(folder, "a"), null);
    }

    public void Dispose()
    {
        device.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// File i holds 70,000 × (i + 1) bytes, each value × 7 cut to a byte, so two names give files
    /// of 70,000 and 140,000 bytes.
    /// </summary>
    private TransferFile[] Files(params string[] names) => names.Select((name, index) =>
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, Enumerable.Range(0, 70_000 * (index + 1)).Select(value => (byte)(value * 7)).ToArray());
        return TransferFile.FromPath(path);
    }).ToArray();

    [Fact]
    public async Task PairedByCodeSendsFilesThatThePeerRestores()
    {
        using Peer peer = Peer.Start(Path.Combine(folder, "b"));
        // Passes the code in its link form, and the device must then store the plain code.
        await device.ConnectWireless(PairingCode.PairingLink(peer.Code), CancellationToken.None);
        Assert.Equal(peer.Code, device.PairedWirelessCode);
        // The peer prints the code it is now paired with, which must be this device's own invite.
        Assert.Equal("PAIRED " + device.LastInvite(TransferMode.Wireless), peer.Next("PAIRED "));

        TransferFile[] files = Files("one.png", "two.pdf");
        long reserved = 0;
        LatestProgress progress = new();
        await device.Send(device.PairedWirelessCode!, files, progress, CancellationToken.None, bytes => { reserved = bytes; return Task.CompletedTask; });
        // The allowance is charged for packaged sizes, not plain sizes.
        Assert.Equal(files.Sum(file => TransferPackage.PackagedSize(new FileInfo(file.Path).Length)), reserved);
        Assert.All(progress.Value!.Files, file => Assert.Equal(TransferProgressPhase.Complete, file.Phase));
        foreach (TransferFile file in files)
            Assert.Equal($"RECEIVED {file.Name} {Peer.Hash(file.Path)}", peer.Next("RECEIVED " + file.Name));
        // Sending must leave no .bellalia package behind under the device's folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "a"), "*.bellalia", SearchOption.AllDirectories));

        await device.DisconnectWireless(CancellationToken.None);
        Assert.Null(device.PairedWirelessCode);
        // After the disconnect the peer's paired code is null, so its line ends right after the
        // prefix.
        Assert.Equal("PAIRED ", peer.Next("PAIRED "));
    }

    [Fact]
    public async Task NearbyPinPairsBothDevices()
    {
        using PairedTransfer host = new(Path.Combine(folder, "host"), null);
        // The host needs an invite before its LAN endpoint can be read from it.
        await host.CreateInvite(TransferMode.Wireless, CancellationToken.None);
        LanEndpoint endpoint = PairingCode.Parse(host.LastInvite(TransferMode.Wireless)!).Local!;
        TaskCompletionSource<string> shown = new();
        using CancellationTokenSource limit = new(TimeSpan.FromSeconds(30));
        // The host shows its PIN by completing shown and accepts it by returning true.
        Task armed = host.ArmNearbyPin((pin, _) => { shown.TrySetResult(pin); return Task.FromResult(true); }, limit.Token);

        // The device's PIN callback waits for the PIN the host showed, as a user would type it, so
        // both sides agree.
        await device.ConnectNearby(new IPEndPoint(endpoint.Address, endpoint.Port), async (_, _) => await shown.Task, limit.Token);
        await armed;
        // Each side ends up paired with the other side's invite.
        Assert.Equal(host.LastInvite(TransferMode.Wireless), device.PairedWirelessCode);
        Assert.Equal(device.LastInvite(TransferMode.Wireless), host.PairedWirelessCode);
    }

    [Fact]
    public async Task RefusedReservationSendsNothing()
    {
        using Peer peer = Peer.Start(Path.Combine(folder, "b"));
        await device.ConnectWireless(peer.Code, CancellationToken.None);
        // The reservation callback throws, and Send must pass that exception on.
        await Assert.ThrowsAsync<AllowanceException>(() => device.Send(peer.Code, Files("one.png"), new LatestProgress(), CancellationToken.None,
            _ => throw new AllowanceException(AllowanceError.Limit)));
        // Waits two seconds for a RECEIVED line that must not come.
        Assert.False(peer.Reports("RECEIVED", TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task PausedReceiverStopsListeningAndKeepsWaitingPackages()
    {
        using PairedTransfer host = new(Path.Combine(folder, "host"), null);
        await host.CreateInvite(TransferMode.Wireless, CancellationToken.None);
        string code = host.LastInvite(TransferMode.Wireless)!;
        await device.ConnectWireless(code, CancellationToken.None);
        await device.Send(code, Files("one.png"), new LatestProgress(), CancellationToken.None, _ => Task.CompletedTask);
        // The host keeps the delivered package pending until asked to restore it.
        Assert.True(host.HasPendingWirelessFiles);

        // Pausing drops the host's invite and pairing but keeps its waiting package, which can
        // still be restored.
        host.PauseWirelessReceive();
        Assert.Null(host.LastInvite(TransferMode.Wireless));
        Assert.Null(host.PairedWirelessCode);
        List<TransferFile> restored = [];
        await host.ReceivePendingWireless(new LatestProgress(), CancellationToken.None, restored.Add);
        Assert.Equal("one.png", Assert.Single(restored).Name);
    }

    [Fact]
    public async Task CablePackagesOpenWithTheCableCode()
    {
        Assert.Null(device.LastInvite(TransferMode.Cable));
        await device.CreateInvite(TransferMode.Cable, CancellationToken.None);
        string code = device.LastInvite(TransferMode.Cable)!;
        TransferFile[] files = Files("one.png", "two.pdf");
        // Cable sends must never reach the reservation callback, so a call there fails the test.
        IReadOnlyList<TransferFile> packages = await device.Send(code, files, new LatestProgress(), CancellationToken.None,
            _ => throw new InvalidOperationException("Cable packages need no allowance."));
        Assert.All(packages, package => Assert.EndsWith(".bellalia", package.Name));

        // The same device opens its own cable packages with the code it created.
        IReadOnlyList<TransferFile> received = await device.ReceiveCable(code, packages, new LatestProgress(), CancellationToken.None);
        Assert.Equal(files.Select(file => file.Name), received.Select(file => file.Name));
        // Contents must match by hash, in the order the files were sent.
        Assert.Equal(files.Select(file => Peer.Hash(file.Path)), received.Select(file => Peer.Hash(file.Path)));
    }

    [Fact]
    public async Task NearbyDeviceIsFoundOverMulticastDns()
    {
        using Peer peer = Peer.Start(Path.Combine(folder, "b"));
        LanEndpoint expected = PairingCode.Parse(peer.Code).Local!;
        using WindowsDnsSd.Browse browse = WindowsDnsSd.StartBrowse();
        // Browsing must work inside the test's network namespace.
        Assert.True(browse.IsAvailable);
        NearbyPeer? found = null;
        // Polls up to 100 times 200 ms, about twenty seconds, for the peer's advertisement.
        for (int attempt = 0; attempt < 100 && found is null; attempt++)
        {
            await Task.Delay(200);
            found = browse.Snapshot().FirstOrDefault();
        }
        Assert.NotNull(found);
        WindowsDnsSd.Capabilities? capabilities = await WindowsDnsSd.ResolveCapabilities(found, CancellationToken.None);
        Assert.Equal(new IPEndPoint(expected.Address, expected.Port), capabilities!.Endpoint);
        // Peer.Main never arms a PIN, and the resolved capabilities must say so.
        Assert.False(capabilities.SupportsPin);
    }
}
