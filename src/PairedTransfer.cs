using System.IO;
using System.Net;

namespace Bellalia;

/// <summary>
/// Every transfer goes through here: cable packages sealed and opened with a cable code, and
/// local Wi-Fi through this device's LanReceiver and the receiver named by a pairing code.
/// </summary>
internal sealed class PairedTransfer(string directory, Uri? mailbox) : IDisposable
{
    private PairingCode? cableCode;
    private LanReceiver? receiver;

    /// <summary>Raised on a network thread when a package has arrived and waits to be restored.</summary>
    public event Action? WirelessPackageReady;

    /// <summary>Without a relay mailbox, Wi-Fi transfers go straight between devices on the local network.</summary>
    public bool UsesLocalWireless => mailbox is null;

    public string? PairedWirelessCode => receiver?.PairedCode?.ToString();
    public LanIncomingProgress? IncomingWireless => receiver?.Incoming;
    public bool HasPendingWirelessFiles => receiver?.HasPending == true;

    private string ReceivedFolder => Path.Combine(directory, "Received");

    public string? LastInvite(TransferMode mode) =>
        mode == TransferMode.Cable ? cableCode?.ToString() : receiver?.VisibleCode;

    public async Task CreateInvite(TransferMode mode, CancellationToken cancellation)
    {
        if (mode == TransferMode.Cable)
        {
            // Each cable invite draws a new secret and replaces the previous cable code.
            cableCode = new PairingCode(PairingCode.NewSecret());
            return;
        }
        // This check runs before any receiver is built, so a configured mailbox fails first.
        CheckLocalWireless();
        // The receiver is built off the calling thread. ConfigureAwait(true) brings the swap below
        // back to the caller's context.
        LanReceiver created = await Task.Run(
            () => new LanReceiver(directory, PairingCode.NewSecret(), () => WirelessPackageReady?.Invoke()), cancellation)
            .ConfigureAwait(true);
        // The new receiver is in place before the old one is disposed.
        LanReceiver? old = receiver;
        receiver = created;
        old?.Dispose();
    }

    /// <summary>Stops the Wi-Fi code; the receiver stays while packages wait to be restored from it.</summary>
    public void PauseWirelessReceive()
    {
        receiver?.StopListening();
        // Listening has stopped either way. A receiver with packages still waiting is kept so they
        // can be restored later.
        if (receiver is null || receiver.HasPending)
            return;
        receiver.Dispose();
        receiver = null;
    }

    public async Task ConnectWireless(string code, CancellationToken cancellation)
    {
        PairingCode remote = PairingCode.Parse(code);
        if (remote.Local is null)
            throw new InvalidDataException("Use the Wi-Fi pairing code from the other device.");
        LanReceiver own = await OwnReceiver(cancellation).ConfigureAwait(true);
        // SetPair runs only after the connection succeeds, so a failed connect leaves the
        // receiver's pairing as it was.
        await LanWire.Connect(remote.Local, own.Code, cancellation).ConfigureAwait(true);
        own.SetPair(remote);
    }

    public async Task ConnectNearby(
        IPEndPoint endpoint, Func<int, CancellationToken, Task<string?>> enterPin, CancellationToken cancellation)
    {
        LanReceiver own = await OwnReceiver(cancellation).ConfigureAwait(true);
        PairingCode remote = await NearbyPin.Connect(endpoint, own.Code, enterPin, cancellation).ConfigureAwait(true);
        own.SetPair(remote);
    }

    public Task ArmNearbyPin(Func<string, CancellationToken, Task<bool>> approve, CancellationToken cancellation) =>
        (receiver ?? throw new InvalidOperationException("Create a Wi-Fi code first.")).ArmNearbyPin(approve, cancellation);

    /// <summary>Ends the pair on both devices; this device's Wi-Fi code ends with it.</summary>
    public async Task DisconnectWireless(CancellationToken cancellation)
    {
        // This does nothing unless the pair has a local endpoint.
        if (receiver?.PairedCode is not { Local: { } remote })
            return;
        try
        {
            await LanWire.Disconnect(remote, receiver.Code.Local!.Address, cancellation).ConfigureAwait(true);
        }
        finally
        {
            // This runs even when the remote disconnect fails or is cancelled, so the local code
            // still stops.
            PauseWirelessReceive();
        }
    }

    public async Task<IReadOnlyList<TransferFile>> Send(
        string code,
        IReadOnlyList<TransferFile> files,
        IProgress<TransferProgressSnapshot> progress,
        CancellationToken cancellation,
        Func<long, Task> reserve)
    {
        PairingCode pair = PairingCode.Parse(code);
        bool wireless = pair.Mode == TransferMode.Wireless;
        if (wireless && pair.Local is null)
            throw RelayUnavailable();
        // Every source is checked and measured before any progress is published or any package is
        // written.
        long[] sizes = files.Select(file => TransferPackage.CheckSource(file.Path).Length).ToArray();
        // Wi-Fi files have two phases: encrypting over the source size, then uploading over the
        // packaged size. Cable files only encrypt.
        TransferProgress work = new(files.Select((file, index) => wireless
            ? new TransferProgressPlan(file.Name, TransferProgressPhase.Encrypting, sizes[index],
                TransferProgressPhase.Uploading, TransferPackage.PackagedSize(sizes[index]))
            : new TransferProgressPlan(file.Name, TransferProgressPhase.Encrypting, sizes[index])).ToArray(), progress);
        work.Begin();
        // A fresh folder for each call keeps concurrent sends apart.
        string folder = Path.Combine(directory, wireless ? "Outgoing" : "Packages", Guid.NewGuid().ToString("N"));
        List<TransferFile> packages = [];
        // Cable packages stay on disk and are returned to the caller, and their folder is not
        // removed.
        if (!wireless)
        {
            for (int index = 0; index < files.Count; index++)
            {
                packages.Add(await Seal(work, index, files[index], folder, pair, cancellation).ConfigureAwait(true));
                work.Complete(index);
            }
            return packages;
        }

        // The whole transfer is reserved before any byte leaves this device.
        await reserve(sizes.Sum(TransferPackage.PackagedSize)).ConfigureAwait(true);
        try
        {
            for (int index = 0; index < files.Count; index++)
            {
                receiver?.TouchPair(pair);
                TransferFile package = await Seal(work, index, files[index], folder, pair, cancellation).ConfigureAwait(true);
                // The upload progress callback gets its own copy of the index.
                int current = index;
                await LanWire.Send(pair.Local!, package, new FileInfo(package.Path).Length, Guid.NewGuid().ToString("N"),
                    bytes => work.Update(current, TransferProgressPhase.Uploading, bytes), cancellation).ConfigureAwait(true);
                // Each package is deleted once it is sent, so a successful run keeps at most one
                // sealed package on disk.
                TransferPackage.DeleteFile(package.Path);
                work.Complete(index);
            }
        }
        finally
        {
            // This removes whatever is left after a failure or cancellation.
            TransferPackage.DeleteDirectory(folder);
        }
        // Nothing remains locally after a Wi-Fi send, so the list is empty.
        return [];
    }

    private static Task<TransferFile> Seal(
        TransferProgress work, int index, TransferFile file, string folder, PairingCode pair, CancellationToken cancellation) =>
        TransferPackage.Seal(file, folder, pair, cancellation,
            bytes => work.Update(index, TransferProgressPhase.Encrypting, bytes));

    public async Task<IReadOnlyList<TransferFile>> ReceiveCable(
        string code, IReadOnlyList<TransferFile> packages, IProgress<TransferProgressSnapshot> progress, CancellationToken cancellation)
    {
        PairingCode pair = PairingCode.Parse(code);
        TransferProgress work = new(packages.Select(package => new TransferProgressPlan(
            package.Name, TransferProgressPhase.Verifying, TransferPackage.CheckSource(package.Path).Length)).ToArray(), progress);
        work.Begin();
        List<TransferFile> restored = [];
        for (int index = 0; index < packages.Count; index++)
        {
            int current = index;
            TransferFile file = await TransferPackage.Open(packages[index], ReceivedFolder, pair, cancellation,
                (bytes, name) => work.Update(current, TransferProgressPhase.Verifying, bytes, name)).ConfigureAwait(true);
            restored.Add(file);
            work.Complete(index, file);
        }
        return restored;
    }

    public Task<IReadOnlyList<TransferFile>> ReceiveWireless(
        string code, IProgress<TransferProgressSnapshot> progress, CancellationToken cancellation)
    {
        // A code from a replaced or paused receiver no longer matches and is treated as expired.
        if (receiver is null || receiver.Code.ToString() != code)
            throw new InvalidDataException("The receive code expired. Create a new code and try again.");
        return receiver.Restore(ReceivedFolder, progress, cancellation);
    }

    public async Task ReceivePendingWireless(
        IProgress<TransferProgressSnapshot> progress, CancellationToken cancellation, Action<TransferFile> verified)
    {
        if (receiver is { } current)
            await current.Restore(ReceivedFolder, progress, cancellation, pendingOnly: true, verified).ConfigureAwait(true);
    }

    private async Task<LanReceiver> OwnReceiver(CancellationToken cancellation)
    {
        // A receiver without a visible code is replaced before pairing, and the old one is
        // disposed.
        if (receiver?.VisibleCode is null)
            await CreateInvite(TransferMode.Wireless, cancellation).ConfigureAwait(true);
        return receiver!;
    }

    private void CheckLocalWireless()
    {
        if (!UsesLocalWireless)
            throw RelayUnavailable();
    }

    private static InvalidOperationException RelayUnavailable() =>
        new("Wi-Fi through a relay isn't available on this device.");

    public void Dispose() => receiver?.Dispose();
}
