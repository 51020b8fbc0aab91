/*
 * Receives packages over the local network. The constructor picks a private LAN address, binds a
 * TCP listener on a port the OS chooses and creates a spool folder unique to this instance. It
 * then builds a pairing code that carries the endpoint and a fresh token, and starts the accept
 * loop and a DNS-SD advertisement. Listen serves one connection at a time until stop is cancelled
 * or fifteen idle minutes pass; Receive runs a challenge/proof handshake, then either answers a
 * check or streams one package into the spool. Restore later opens queued packages, and the gate
 * lock guards the state these paths share.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Bellalia;

internal sealed class LanReceiver : IDisposable
{
    /// <summary>
    /// Guards packages, queuedBytes and listening, which Receive, Restore and StopListening touch
    /// from different threads.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by the 32-character lowercase hex hash the sender announces.
    /// </summary>
    private readonly Dictionary<string, Package> packages = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises Restore calls with each other and with the spool deletion in CleanUp.
    /// </summary>
    private readonly SemaphoreSlim restoring = new(1);
    private readonly CancellationTokenSource stop = new();
    private readonly TcpListener listener;
    private readonly string spool;
    private readonly Action packageReady;
    private readonly Task accepting;
    private readonly Task advertising;
    /// <summary>
    /// Caps how many distinct ids are held, whatever their total size.
    /// </summary>
    private const int MaxPackageIds = 4096;
    /// <summary>
    /// Only completed package receipts refresh lastActivity; CHECK connections do not.
    /// </summary>
    private static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Total size of received packages not yet opened by Restore; Restore subtracts each one when
    /// it opens or discards it.
    /// </summary>
    private long queuedBytes;
    private bool listening = true;
    private long lastActivity = Stopwatch.GetTimestamp();
    /// <summary>
    /// Replaced with a new snapshot object rather than mutated, so readers use Volatile instead of
    /// the lock.
    /// </summary>
    private LanIncomingProgress? incoming;
    /// <summary>
    /// Set atomically from 0 to 1 so Dispose runs its body once.
    /// </summary>
    private int disposed;

    public LanReceiver(string folder, string packageSecret, Action packageReady)
    {
        this.packageReady = packageReady;
        IPAddress address;
        try { address = LocalAddress() ?? throw new IOException("Connect this computer to the same Wi-Fi network as the other device, then try again."); }
        catch (System.Net.NetworkInformation.NetworkInformationException error) { throw new IOException("Couldn’t find this computer’s Wi-Fi connection. Check the network and try again.", error); }
        // Port 0 lets the OS pick a free port; the real port is read back from LocalEndpoint for
        // the pairing code.
        listener = new TcpListener(address, 0) { ExclusiveAddressUse = true };
        // A random subfolder keeps receivers that share one folder from mixing their files.
        spool = Path.Combine(folder, "wireless-inbox", Guid.NewGuid().ToString("N"));
        // A backlog of 1 suits the loop, which finishes one client before accepting the next.
        try { Directory.CreateDirectory(spool); listener.Start(1); }
        catch (SocketException error) { listener.Stop(); TransferPackage.DeleteDirectory(spool); throw new IOException("Couldn’t start receiving on Wi-Fi. Check the network and try again.", error); }
        // The fresh random token, decoded in Receive, is the key for every handshake proof.
        Code = new PairingCode(packageSecret, null, null, new LanEndpoint(address, ((IPEndPoint)listener.LocalEndpoint).Port, PairingCode.NewSecret()));
        accepting = Listen();
        // Advertises an id computed from the token rather than the token itself, tied to
        // stop.Token.
        advertising = WindowsDnsSd.Advertise(address, Code.Local.Port, LanWire.DiscoveryId(Code.Local.Token), stop.Token);
    }

    public PairingCode Code { get; }

    /// <summary>
    /// Null once listening has ended, so a code that can no longer be used is not shown.
    /// </summary>
    public string? VisibleCode
    {
        get
        {
            lock (gate) return listening ? Code.ToString() : null;
        }
    }

    public LanIncomingProgress? Incoming => Volatile.Read(ref incoming);

    public bool HasPending
    {
        get
        {
            lock (gate) return queuedBytes > 0;
        }
    }

    /// <summary>
    /// Non-virtual interfaces sort first (false before true), then Wi-Fi before wired, then those
    /// with a gateway. A Hyper-V switch and a Wi-Fi adapter that both hold 192.168 addresses yield
    /// the Wi-Fi one.
    /// </summary>
    private static IPAddress? LocalAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up
                && network.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
            .OrderBy(IsVirtual)
            .ThenByDescending(network => network.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .ThenByDescending(network => network.GetIPProperties().GatewayAddresses.Count != 0)
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .FirstOrDefault(LanWire.IsPrivate);

    private static bool IsVirtual(NetworkInterface network)
    {
        string description = network.Name + " " + network.Description;
        // A case-insensitive substring match, so "vEthernet (Default Switch)" matches "vethernet".
        return new[] { "virtual", "vethernet", "vmware", "hyper-v", "tunnel", "vpn", "bridge" }
            .Any(name => description.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    private async Task Listen()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // The remaining idle budget; if the last activity was 10 minutes ago, the accept
                // waits at most 5 minutes.
                TimeSpan idle = SessionIdle - Stopwatch.GetElapsedTime(lastActivity);
                if (idle <= TimeSpan.Zero) break;
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                deadline.CancelAfter(idle);
                using TcpClient client = await listener.AcceptTcpClientAsync(deadline.Token).ConfigureAwait(false);
                // A connection accepted right at the deadline is dropped rather than served.
                if (Stopwatch.GetElapsedTime(lastActivity) >= SessionIdle) break;
                // NoDelay sends the short handshake lines at once instead of buffering them.
                try { client.NoDelay = true; await Receive(client).ConfigureAwait(false); }
                catch (Exception error) when (error is IOException or InvalidDataException or SocketException or OperationCanceledException or UnauthorizedAccessException)
                {
                    // A failed or rejected client is dropped alone; the loop keeps accepting.
                    continue;
                }
            }
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            // However the loop ends, the receiver is marked not listening and stop is cancelled,
            // which Receive and the advertisement observe.
            lock (gate) listening = false;
            stop.Cancel();
            listener.Stop();
        }
    }

    private async Task Receive(TcpClient client)
    {
        using LanWire.Connection connection = new(client.GetStream(), stop.Token);
        // A new 16-byte challenge per connection, fed into every proof on this connection.
        string randomValue = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        await connection.WriteLine("OWLAN1 " + randomValue).ConfigureAwait(false);
        string[] parts = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
        // A CHECK asks whether this receiver holds the token, and is answered only while
        // listening.
        if (parts is ["CHECK", string checkId])
        {
            lock (gate)
                if (!listening) return;
            await LanWire.ReplyToCheck(connection, checkId, Code.Local.Token, randomValue).ConfigureAwait(false);
            return;
        }
        // Accepts only exactly "SEND size hash proof". The size must be canonical decimal, so
        // "0123" fails the round-trip compare, and must lie between an empty package's packaged
        // size and 4 GiB.
        if (parts is not ["SEND", string sizeText, string hash, string proof] || !LanWire.IsLowerHex(hash, 32) || !long.TryParse(sizeText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long size) || size < TransferPackage.PackagedSize(0) || size > 4L * 1024 * 1024 * 1024 || sizeText != size.ToString(System.Globalization.CultureInfo.InvariantCulture)) return;
        // The token bytes are the proof key; the outer finally zeroes them.
        byte[] secret = PairingCode.Decode(Code.Local.Token);
        try
        {
            // The sender must prove it knows the token over this challenge, size and hash before
            // anything is stored.
            if (!LanWire.Matches(proof, LanWire.Proof(secret, "SEND", randomValue, sizeText, hash))) return;
            bool duplicate;
            lock (gate)
            {
                if (!listening) return;
                duplicate = packages.TryGetValue(hash, out Package? stored);
                // A repeated hash must carry the same size. A new one must fit under 4 GiB queued
                // in total and under the id cap, so 3 GiB queued plus 1.5 GiB offered is refused.
                if (duplicate ? stored!.Size != size : queuedBytes + size > 4L * 1024 * 1024 * 1024 || packages.Count >= MaxPackageIds) return;
            }
            await connection.WriteLine("READY " + LanWire.Proof(secret, "READY", randomValue, sizeText, hash)).ConfigureAwait(false);
            string output = Path.Combine(spool, hash + ".bellalia");
            string partial = output + ".partial";
            try
            {
                // A duplicate is still read in full to keep the stream in step, but its bytes go
                // to Stream.Null.
                await using (Stream destination = duplicate ? Stream.Null : TransferPackage.CreateFile(partial))
                {
                    byte[] buffer = new byte[64 * 1024];
                    long left = size;
                    long started = Stopwatch.GetTimestamp();
                    long lastReport = 0;
                    if (!duplicate) Volatile.Write(ref incoming, new LanIncomingProgress(hash, 0, size, started));
                    while (left > 0)
                    {
                        // Never reads past size, so bytes after the package are not consumed.
                        int read = await connection.Read(buffer.AsMemory(0, (int)Math.Min(left, buffer.Length))).ConfigureAwait(false);
                        // An early close throws, and the finally below removes the partial file.
                        if (read == 0) throw new EndOfStreamException();
                        if (!duplicate) await destination.WriteAsync(buffer.AsMemory(0, read), stop.Token).ConfigureAwait(false);
                        left -= read;
                        // Reports on the first chunk, the last chunk and at most every 100 ms
                        // between them.
                        if (!duplicate && (left == 0 || lastReport == 0 || Stopwatch.GetElapsedTime(lastReport) >= ProgressInterval))
                        {
                            Volatile.Write(ref incoming, new LanIncomingProgress(hash, size - left, size, started));
                            lastReport = Stopwatch.GetTimestamp();
                        }
                    }
                }
                // Checked again because StopListening may have run during the transfer.
                lock (gate)
                {
                    if (!listening) return;
                    if (duplicate)
                    {
                        // A duplicate is acknowledged only if its first copy is still registered;
                        // Restore drops entries that fail verification.
                        if (!packages.ContainsKey(hash)) return;
                    }
                    else
                    {
                        // Renamed only after the full write, so a .bellalia spool file is always
                        // complete.
                        File.Move(partial, output);
                        Volatile.Write(ref incoming, null);
                        packages.Add(hash, new Package(hash, size, output));
                        queuedBytes += size;
                    }
                }
                lastActivity = Stopwatch.GetTimestamp();
                try
                {
                    await connection.WriteLine("OK " + LanWire.Proof(secret, "OK", randomValue, sizeText, hash)).ConfigureAwait(false);
                }
                finally
                {
                    // Runs even if sending OK fails, since the package is already queued.
                    if (!duplicate) packageReady();
                }
            }
            finally
            {
                // After a successful Move nothing remains here; this clears leftovers of an
                // aborted transfer.
                TransferPackage.DeleteFile(partial);
                if (!duplicate) Volatile.Write(ref incoming, null);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Opens each queued package, or only unopened ones when pendingOnly, into destination. Opened
    /// entries keep their TransferFile, so later calls reuse it without verifying again.
    /// </summary>
    public async Task<IReadOnlyList<TransferFile>> Restore(string destination, IProgress<TransferProgressSnapshot> progress, CancellationToken cancellation, bool pendingOnly = false, Action<TransferFile>? verified = null)
    {
        await restoring.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            Package[] inbox;
            // A snapshot under the lock; packages arriving during the loop wait for the next call.
            lock (gate) inbox = packages.Values.Where(package => !pendingOnly || package.Original is null).ToArray();
            TransferProgress work = new(inbox.Select((package, index) => new TransferProgressPlan("Incoming file " + (index + 1), TransferProgressPhase.Verifying, package.Size, TransferProgressPhase.Queued, 0)).ToArray(), progress);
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
                    try { original = await TransferPackage.Open(TransferFile.FromPath(package.Path), destination, Code, cancellation, (bytes, name) => work.Update(index, TransferProgressPhase.Verifying, bytes, name)).ConfigureAwait(false); }
                    catch (InvalidDataException)
                    {
                        // A package that fails verification is deleted, unregistered and its bytes
                        // released; pendingOnly skips it, otherwise the error propagates.
                        lock (gate) { TransferPackage.DeleteFile(package.Path); packages.Remove(package.Id); queuedBytes -= package.Size; }
                        if (pendingOnly) { work.Discard(index); continue; }
                        throw;
                    }
                    lock (gate)
                    {
                        TransferPackage.DeleteFile(package.Path);
                        // The entry stays as an opened record, still counting for duplicates and
                        // the id cap, while its bytes leave queuedBytes.
                        packages[package.Id] = package with { Original = original };
                        queuedBytes -= package.Size;
                    }
                }
                // Opened files no longer present at their path are left out of the result.
                if (File.Exists(original.Path))
                {
                    originals.Add(original);
                    verified?.Invoke(original);
                    work.Complete(index, original);
                }
            }
            return originals;
        }
        finally { restoring.Release(); }
    }

    /// <summary>
    /// With onlyIfEmpty it refuses while unopened packages are queued; it returns true if already
    /// stopped.
    /// </summary>
    public bool StopListening(bool onlyIfEmpty = false)
    {
        lock (gate)
        {
            if (onlyIfEmpty && queuedBytes > 0) return false;
            if (listening) { listening = false; }
            else return true;
        }
        // Done outside the lock; the finally in Listen repeats both steps.
        stop.Cancel();
        listener.Stop();
        return true;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        StopListening();
        // Cleanup runs in the background; Dispose does not wait for it.
        _ = CleanUp();
    }

    private async Task CleanUp()
    {
        // Waits for the accept loop to end, so no receive is writing into the spool when it is
        // deleted.
        try { await accepting.ConfigureAwait(false); }
        finally
        {
            // Waits for any running Restore to finish with spool files.
            await restoring.WaitAsync().ConfigureAwait(false);
            try { TransferPackage.DeleteDirectory(spool); }
            finally { restoring.Release(); }
            // stop is disposed only after the advertisement task finishes, since that task was
            // given its token.
            _ = advertising.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Original stays null until Restore opens the package; Path is the spool file.
    /// </summary>
    private sealed record Package(string Id, long Size, string Path, TransferFile? Original = null);
}
