/*
 * Receives transfer packages over TCP on a private LAN address, spools each one into a folder
 * owned by this instance, and later restores them into a destination. The constructor picks an
 * address and starts a listener. It then launches two background tasks: the accept loop, and an
 * advertisement that polls IsPinAdvertised. Each connection gets a random challenge, and a single
 * command line then selects PIN offer, check, pair, unpair or send handling. The gate lock
 * protects the pairing state, the package table and the queued byte count. Activity timestamps
 * drive a five-minute idle expiry, after which the loop clears pairing and stops the listener.
 * Dispose stops listening, waits for the loop and any restore, deletes the spool, and disposes
 * stop once advertising ends.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Bellalia;

internal sealed partial class LanReceiver : IDisposable
{
    /// <summary>
    /// IdleDuration is compared with this value in the accept loop, in each accept deadline and in
    /// CheckPairAvailable, so a session with no MarkActivity for five minutes expires.
    /// </summary>
    private static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Minimum gap between progress snapshots during a copy; the first and the final chunk are
    /// reported regardless.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// A new id is refused once the table holds this many entries, but a resend of an id already
    /// held is still accepted.
    /// </summary>
    private const int MaxPackageIds = 4_096;

    /// <summary>
    /// Guards packages, queuedBytes, pinOffer, pairingInProgress, pairedCode and listening;
    /// lastActivity and incoming are accessed through Volatile instead.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, Package> packages = new(StringComparer.Ordinal);
    /// <summary>
    /// Single slot that serializes Restore calls and makes CleanUp wait for a running restore
    /// before it deletes the spool.
    /// </summary>
    private readonly SemaphoreSlim restoring = new(1);
    /// <summary>
    /// Cancelled by StopListening or when Listen exits; this ends accepts, connection reads,
    /// advertising and any armed PIN offer.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly TcpListener listener;
    private readonly string spool;
    private readonly Action packageReady;
    private readonly Task accepting;
    private readonly Task advertising;
    private readonly Queue<long> pinAttempts = new();
    private PinOffer? pinOffer;
    private bool listening = true;
    private bool pairingInProgress;
    /// <summary>
    /// Starts at construction time, so the idle window begins before any peer connects.
    /// </summary>
    private long lastActivity = Stopwatch.GetTimestamp();
    /// <summary>
    /// Total size of spooled packages not yet opened by Restore; it is added on receipt and
    /// subtracted when Restore opens or discards a package.
    /// </summary>
    private long queuedBytes;
    private LanIncomingProgress? incoming;
    private PairingCode? pairedCode;
    private int disposed;

    public PairingCode Code { get; }
    public PairingCode? PairedCode { get { lock (gate) return listening ? pairedCode : null; } }

    /// <summary>
    /// Publishes a PIN offer and waits until SetPair completes it. The caller's token, stop or
    /// NearbyPin.Lifetime cancel the wait, and WaitAsync then throws OperationCanceledException. An
    /// offer cannot be armed while another offer exists or a reservation is held.
    /// </summary>
    public async Task ArmNearbyPin(Func<string, CancellationToken, Task<bool>> approve, CancellationToken cancellation)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation, stop.Token);
        // The same token becomes offer.Cancellation, so IsPinAdvertised turns false once the
        // lifetime lapses.
        deadline.CancelAfter(NearbyPin.Lifetime);
        PinOffer offer = new(approve, deadline.Token);
        lock (gate)
        {
            CheckPairAvailable(null);
            if (pinOffer is not null || pairingInProgress)
                throw new InvalidOperationException("A nearby pairing is already in progress.");
            pinOffer = offer;
            MarkActivity();
        }
        try
        {
            await offer.Completed.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        finally
        {
            // Clears the slot only if it still holds this offer.
            lock (gate)
                if (pinOffer == offer)
                    pinOffer = null;
            // Also cancels offer.Cancellation on success, so the PIN stops being advertised at
            // once.
            deadline.Cancel();
        }
    }

    private bool IsPinAdvertised()
    {
        lock (gate)
            return listening
                && pairedCode is null
                && pinOffer is { Cancellation.IsCancellationRequested: false };
    }

    /// <summary>
    /// Marks a pairing as busy until the returned object is disposed. It throws if the session
    /// expired, is paired to another code, already has a pairing running, or acceptingPin is set
    /// with no armed offer.
    /// </summary>
    public IDisposable ReservePairing(PairingCode remote, bool acceptingPin = false)
    {
        lock (gate)
        {
            CheckPairAvailable(remote);
            if (pairingInProgress || (acceptingPin && pinOffer is null))
                throw new InvalidDataException("Finish the current pairing before starting another connection.");
            pairingInProgress = true;
            return new PairReservation(this);
        }
    }

    /// <summary>
    /// Repeating this call with the already paired code passes the check; it also completes an
    /// armed PIN offer, which releases ArmNearbyPin.
    /// </summary>
    public void SetPair(PairingCode remote)
    {
        lock (gate)
        {
            CheckPairAvailable(remote);
            pairedCode = remote;
            MarkActivity();
            pinOffer?.Completed.TrySetResult();
        }
    }

    /// <summary>
    /// Extends the idle window only for the current peer; any other code, or a call after stopping,
    /// is ignored.
    /// </summary>
    public void TouchPair(PairingCode remote)
    {
        lock (gate)
            if (listening && pairedCode == remote)
                MarkActivity();
    }

    /// <summary>
    /// Passing the already paired code is allowed, so re-pairing the same peer works, while a
    /// different code, or null as ArmNearbyPin passes, fails once paired.
    /// </summary>
    private void CheckPairAvailable(PairingCode? remote)
    {
        if (!listening || IdleDuration >= SessionIdle)
            throw new InvalidDataException("The receive code expired. Create a new code and try again.");
        if (pairedCode is not null && pairedCode != remote)
            throw new InvalidDataException("This device already has a wireless connection. Disconnect it before pairing again.");
    }

    private TimeSpan IdleDuration => Stopwatch.GetElapsedTime(Volatile.Read(ref lastActivity));
    private void MarkActivity() => Volatile.Write(ref lastActivity, Stopwatch.GetTimestamp());

    public string? VisibleCode { get { lock (gate) return listening ? Code.ToString() : null; } }
    public LanIncomingProgress? Incoming => Volatile.Read(ref incoming);

    public bool HasPending { get { lock (gate) return queuedBytes > 0; } }

    /// <summary>
    /// The code is built after listener.Start because the port is only known then. On a socket
    /// failure the listener is stopped and the new spool removed before the error is rethrown as
    /// IOException.
    /// </summary>
    public LanReceiver(string folder, string packageSecret, Action packageReady)
    {
        this.packageReady = packageReady;
        IPAddress address;
        try
        {
            address = LocalAddress() ?? throw new IOException("Connect this computer to the same Wi-Fi network as the other device, then try again.");
        }
        catch (NetworkInformationException ex)
        {
            throw new IOException("Couldn’t find this computer’s Wi-Fi connection. Check the network and try again.", ex);
        }
        // Port 0 lets the OS choose a free port.
        listener = new TcpListener(address, 0) { ExclusiveAddressUse = true };
        // A random subfolder per instance keeps separate receivers' files apart.
        spool = Path.Combine(folder, "wireless-inbox", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(spool);
            listener.Start(1);
        }
        catch (SocketException ex)
        {
            listener.Stop();
            TransferPackage.DeleteDirectory(spool);
            throw new IOException("Couldn’t start receiving on Wi-Fi. Check the network and try again.", ex);
        }
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Combines the package secret with this address, the chosen port and a fresh token; that
        // token feeds the discovery id and keys every proof in Receive.
        Code = new PairingCode(packageSecret, null, null, new LanEndpoint(address, port, PairingCode.NewSecret()));
        accepting = Listen();
        advertising = WindowsDnsSd.Advertise(address, Code.Local.Port, LanWire.DiscoveryId(Code.Local.Token), IsPinAdvertised, stop.Token);
    }

    /// <summary>
    /// Keeps interfaces that are up and are Ethernet or Wi-Fi, ordering non-virtual first, then
    /// Wi-Fi, then ones with a gateway. It returns the first address accepted by LanWire.IsPrivate,
    /// or null.
    /// </summary>
    static IPAddress? LocalAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(network => network.OperationalStatus == OperationalStatus.Up
            && network.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
        .OrderBy(network => IsVirtual(network))
        .ThenByDescending(network => network.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
        .ThenByDescending(network => network.GetIPProperties().GatewayAddresses.Count != 0)
        .SelectMany(network => network.GetIPProperties().UnicastAddresses).Select(address => address.Address).FirstOrDefault(LanWire.IsPrivate);

    /// <summary>
    /// Case-insensitive keyword match; for example, a description containing "Hyper-V" counts as
    /// virtual.
    /// </summary>
    static bool IsVirtual(NetworkInterface network)
    {
        string description = network.Name + " " + network.Description;
        return new[] { "virtual", "vethernet", "vmware", "hyper-v", "tunnel", "vpn", "bridge" }
            .Any(name => description.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Handles one client to completion before accepting the next. Each accept waits only for the
    /// idle time left, and a timeout is retried only if activity refreshed the window meanwhile.
    /// </summary>
    private async Task Listen()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // For example, with activity two minutes ago, the accept waits at most three
                // minutes.
                TimeSpan remaining = SessionIdle - IdleDuration;
                if (remaining <= TimeSpan.Zero)
                    break;
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                deadline.CancelAfter(remaining);
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(deadline.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!stop.IsCancellationRequested && IdleDuration < SessionIdle)
                { continue; }
                using (client)
                {
                    // A client accepted just as the window lapsed is closed unanswered, and the
                    // loop ends.
                    if (IdleDuration >= SessionIdle)
                        return;
                    // Exceptions of these types from one connection are swallowed so the loop
                    // keeps serving.
                    try { client.NoDelay = true; await Receive(client).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or SocketException or OperationCanceledException
                        or UnauthorizedAccessException or FormatException or System.Security.Cryptography.CryptographicException) { }
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            // However the loop ends, the session is marked over and stop is cancelled, so the
            // advertisement and PIN waiters finish too.
            lock (gate)
            {
                listening = false;
                pairedCode = null;
            }
            stop.Cancel();
            listener.Stop();
        }
    }

    /// <summary>
    /// Sends a fresh random challenge, reads one command line and branches on its first word; every
    /// proof below binds that challenge.
    /// </summary>
    private async Task Receive(TcpClient client)
    {
        using LanWire.Connection connection = new(client.GetStream(), stop.Token);
        string challenge = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        await connection.WriteLine("OWLAN1 " + challenge).ConfigureAwait(false);
        string line = await connection.ReadLine(225).ConfigureAwait(false);
        string[] words = line.Split(' ');
        // PIN lines are handed over with the raw stream and the sender's address.
        if (words is ["PIN1", _, _] && client.Client.RemoteEndPoint is IPEndPoint pinEndpoint)
        {
            await AcceptNearbyPin(client.GetStream(), line, pinEndpoint.Address).ConfigureAwait(false);
            return;
        }
        if (words is ["CHECK", _])
        {
            lock (gate)
                if (!listening)
                    return;
            await LanWire.ReplyToCheck(connection, words[1], Code.Local.Token, challenge).ConfigureAwait(false);
            return;
        }
        if (words is ["PAIR", _] && client.Client.RemoteEndPoint is IPEndPoint pairEndpoint)
        {
            // Decoded token bytes are zeroed in finally once the envelope is opened and the proof
            // written.
            byte[] acceptedToken = PairingCode.Decode(Code.Local.Token);
            try
            {
                PairingCode offered = LanWire.OpenPairEnvelope(words[1], challenge, acceptedToken);
                // Rejects an envelope whose claimed address differs from the connection's source,
                // or that carries this receiver's own token.
                if (!offered.Local.Address.Equals(pairEndpoint.Address) || offered.Local.Token == Code.Local.Token)
                    return;
                // A conflicting pairing throws InvalidDataException here, which Listen swallows.
                using var reservation = ReservePairing(offered);
                SetPair(offered);
                await connection.WriteLine("PAIRED " + LanWire.PairProof(acceptedToken, challenge, words[1])).ConfigureAwait(false);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(acceptedToken);
            }
            return;
        }
        // Only the paired peer's address, with a disconnect reply that returns true, ends the
        // session; control then reaches the SEND check, which an UNPAIR line fails.
        if (words is ["UNPAIR", _] && client.Client.RemoteEndPoint is IPEndPoint peer
            && PairedCode?.Local?.Address.Equals(peer.Address) == true && await LanWire.ReplyToDisconnect(connection, words[1], Code.Local.Token, challenge).ConfigureAwait(false))
            StopListening();
        // The size must be canonical decimal: NumberStyles.None rejects signs and spaces, and the
        // round trip rejects leading zeros, so "0100" parses to 100 but fails against "100".
        if (words is not ["SEND", _, _, _] || !LanWire.IsLowerHex(words[2], 32) || !long.TryParse(words[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long size)
            || size < TransferPackage.PackagedSize(0) || size > LanWire.MaxBytes
            || words[1] != size.ToString(System.Globalization.CultureInfo.InvariantCulture))
            return;
        string id = words[2];
        byte[] pairingToken = PairingCode.Decode(Code.Local.Token);
        try
        {
            if (!LanWire.Matches(words[3], LanWire.Proof(pairingToken, "SEND", challenge, words[1], id)))
                return;
            bool duplicate;
            lock (gate)
            {
                if (!listening)
                    return;
                duplicate = packages.TryGetValue(id, out var existing);
                // A resent id must carry the same size; a new id must keep queuedBytes within
                // LanWire.MaxBytes and stay under the id cap.
                if (duplicate ? existing!.Size != size : queuedBytes + size > LanWire.MaxBytes || packages.Count >= MaxPackageIds)
                    return;
            }
            await connection.WriteLine("READY " + LanWire.Proof(pairingToken, "READY", challenge, words[1], id)).ConfigureAwait(false);

            string path = Path.Combine(spool, id + ".bellalia");
            string partial = path + ".partial";
            try
            {
                // A duplicate is drained into Stream.Null so the sender's bytes are consumed and
                // it still gets OK, without a second copy.
                Stream target = duplicate ? Stream.Null : TransferPackage.CreateFile(partial);
                Exception? copyFailure = null;
                try
                {
                    byte[] buffer = new byte[1 << 16]; long remaining = size; long started = Stopwatch.GetTimestamp(), lastReported = 0;
                    if (!duplicate)
                        Volatile.Write(ref incoming, new(id, 0, size, started));
                    while (remaining > 0)
                    {
                        // Reads never exceed remaining, so no bytes past the declared size are
                        // taken from the stream.
                        int read = await connection.Read(buffer.AsMemory(0, (int)Math.Min(remaining, buffer.Length))).ConfigureAwait(false);
                        if (read == 0)
                            throw new EndOfStreamException();
                        if (!duplicate)
                            await target.WriteAsync(buffer.AsMemory(0, read), stop.Token).ConfigureAwait(false);
                        remaining -= read;
                        if (!duplicate && (remaining == 0 || lastReported == 0 || Stopwatch.GetElapsedTime(lastReported) >= ProgressInterval))
                        {
                            Volatile.Write(ref incoming, new(id, size - remaining, size, started));
                            lastReported = Stopwatch.GetTimestamp();
                        }
                    }
                }
                catch (Exception ex) { copyFailure = ex; }
                // The failure is held until the file is closed, then rethrown with its original
                // stack; the outer finally removes the partial file.
                await target.DisposeAsync();
                if (copyFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(copyFailure).Throw();
                lock (gate)
                {
                    if (!listening)
                        return;
                    if (duplicate)
                    {
                        // A duplicate is acknowledged only if its id is still tracked.
                        if (!packages.ContainsKey(id))
                            return;
                    }
                    else
                    {
                        // After this rename, the later DeleteFile of partial has no file to
                        // remove.
                        File.Move(partial, path);
                        Volatile.Write(ref incoming, null);
                        packages.Add(id, new Package(id, size, path));
                        queuedBytes += size;
                    }
                }
                MarkActivity();
                try
                {
                    await connection.WriteLine("OK " + LanWire.Proof(pairingToken, "OK", challenge, words[1], id)).ConfigureAwait(false);
                }
                finally
                {
                    // Runs even if writing OK fails, because the package is already committed.
                    if (!duplicate) packageReady();
                }
            }
            finally
            {
                TransferPackage.DeleteFile(partial);
                if (!duplicate) Volatile.Write(ref incoming, null);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(pairingToken);
        }
    }

    /// <summary>
    /// Opens each unopened package into destination, caches the result as Original and subtracts
    /// its size from queuedBytes. It returns every original whose file still exists. With
    /// pendingOnly, already opened packages are skipped and an invalid package is discarded instead
    /// of thrown.
    /// </summary>
    public async Task<IReadOnlyList<TransferFile>> Restore(string destination, IProgress<TransferProgressSnapshot> progress,
        CancellationToken cancellation, bool pendingOnly = false, Action<TransferFile>? verified = null)
    {
        await restoring.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            Package[] inbox;
            // Snapshot under gate; packages arriving later wait for the next call.
            lock (gate) inbox = packages.Values.Where(package => !pendingOnly || package.Original is null).ToArray();
            TransferProgress work = new(inbox.Select((package, index) => new TransferProgressPlan(
                $"Incoming file {index + 1}", TransferProgressPhase.Verifying, package.Size, TransferProgressPhase.Queued)).ToArray(), progress);
            work.Begin();
            List<TransferFile> originals = [];
            for (int index = 0; index < inbox.Length; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                Package package = inbox[index];
                TransferFile? original = package.Original;
                if (original is null)
                {
                    work.Update(index, TransferProgressPhase.Verifying, 0, null);
                    try
                    {
                        original = await TransferPackage.Open(TransferFile.FromPath(package.Path), destination, Code, cancellation,
                            (bytes, name) => work.Update(index, TransferProgressPhase.Verifying, bytes, name)).ConfigureAwait(false);
                    }
                    catch (InvalidDataException)
                    {
                        // An invalid package is removed whether or not the exception is rethrown.
                        lock (gate)
                        {
                            TransferPackage.DeleteFile(package.Path);
                            packages.Remove(package.Id);
                            queuedBytes -= package.Size;
                        }
                        if (!pendingOnly)
                            throw;
                        work.Discard(index);
                        continue;
                    }
                    lock (gate)
                    {
                        TransferPackage.DeleteFile(package.Path);
                        // The entry stays under its id, so a resend is still treated as a
                        // duplicate rather than spooled again.
                        packages[package.Id] = package with { Original = original };
                        queuedBytes -= package.Size;
                    }
                }
                // An original whose file was removed since is skipped without error.
                if (File.Exists(original.Path))
                {
                    originals.Add(original);
                    verified?.Invoke(original);
                    work.Complete(index, original);
                }
            }
            return originals;
        }
        finally
        {
            restoring.Release();
        }
    }

    /// <summary>
    /// Returns false only when onlyIfEmpty is set and packages await restore; an already stopped
    /// receiver returns true.
    /// </summary>
    public bool StopListening(bool onlyIfEmpty = false)
    {
        lock (gate)
        {
            if (onlyIfEmpty && queuedBytes > 0)
                return false;
            if (!listening)
                return true;
            listening = false;
            pairedCode = null;
        }
        stop.Cancel();
        listener.Stop();
        return true;
    }

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first call run cleanup.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        StopListening();
        _ = CleanUp();
    }

    /// <summary>
    /// Waits for Listen, then takes restoring so no restore reads the spool during deletion. stop
    /// is disposed only after advertising finishes, since that task observes its token.
    /// </summary>
    private async Task CleanUp()
    {
        try { await accepting.ConfigureAwait(false); }
        finally
        {
            await restoring.WaitAsync().ConfigureAwait(false);
            try { TransferPackage.DeleteDirectory(spool); }
            finally { restoring.Release(); }
            _ = advertising.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
        }
    }

    private sealed record Package(string Id, long Size, string Path, TransferFile? Original = null);
    private sealed record PinOffer(Func<string, CancellationToken, Task<bool>> Approve, CancellationToken Cancellation)
    {
        /// <summary>
        /// Asynchronous continuations keep ArmNearbyPin from resuming inline inside SetPair while
        /// gate is held.
        /// </summary>
        public TaskCompletionSource Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    /// <summary>
    /// Disposing clears the busy flag, so a later ReservePairing or ArmNearbyPin can proceed.
    /// </summary>
    private sealed class PairReservation(LanReceiver receiver) : IDisposable
    {
        public void Dispose() { lock (receiver.gate) receiver.pairingInProgress = false; }
    }
}
