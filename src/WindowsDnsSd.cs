/*
 * Announces this process as a receiver over multicast DNS and browses for other receivers, both
 * through Makaretu.Dns on IPv4 interfaces that hold a private address. Advertise publishes a
 * profile with TXT entries id and pin. It checks the PIN callback each second and re-announces a
 * rebuilt profile when the answer changes, until cancelled. Browse queries every second and stores
 * each answer whose name parses and that carries an id and an A address, keyed by instance name.
 * Advertise fills Own with the ids it announces, and every browse skips those ids, so this process
 * does not list its own device.
 */
using System.Collections.Concurrent;
using System.Net;
using Makaretu.Dns;

namespace Bellalia;

/// <summary>
/// Nearby discovery over multicast DNS: each Wi-Fi receiver announces
/// "&lt;computer name&gt;._bellalia._tcp.local" with its discovery id and whether a PIN offer is armed,
/// and a browse lists the other receivers on the local network.
/// </summary>
internal static class WindowsDnsSd
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan QueryInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Snapshot hides entries whose last answer is older than this; they stay in the map, and Find
    /// still returns them.
    /// </summary>
    private static readonly TimeSpan Stale = TimeSpan.FromSeconds(10);
    /// <summary>The discovery ids this process announces, so a browse leaves its own device out.</summary>
    private static readonly ConcurrentDictionary<string, byte> Own = new(StringComparer.Ordinal);

    internal sealed record Capabilities(IPEndPoint Endpoint, bool SupportsPin);

    /// <summary>
    /// Cuts the last six characters, the length of ".local", from the service type to get the name
    /// that is queried and advertised.
    /// </summary>
    private static DomainName ServiceName => new(NearbyPeer.ServiceType[..^".local".Length]);

    /// <summary>
    /// Discovery runs only over IPv4 on networks with a private address, the networks that the
    /// Wi-Fi receiver listens on.
    /// </summary>
    private static MulticastService PrivateNetworks() => new(networks => networks.Where(network =>
        network.GetIPProperties().UnicastAddresses.Any(address => LanWire.IsPrivate(address.Address))))
    {
        UseIpv6 = false,
    };

    /// <summary>
    /// These exceptions mean multicast cannot run here: Advertise then ends quietly and Browse
    /// reports IsAvailable false, while any other exception propagates.
    /// </summary>
    private static bool MulticastUnavailable(Exception error) =>
        error is System.Net.Sockets.SocketException or InvalidOperationException or IOException;

    public static async Task Advertise(IPAddress address, int port, string discoveryId, Func<bool> pinAdvertised, CancellationToken cancellation)
    {
        // The id is added before any socket opens and removed in the finally block, so browses
        // skip it for the whole run; the byte value is unused.
        Own[discoveryId] = 0;
        try
        {
            using MulticastService multicast = PrivateNetworks();
            using ServiceDiscovery discovery = new(multicast);
            bool pin = pinAdvertised();
            ServiceProfile profile = Profile(address, port, discoveryId, pin);
            multicast.Start();
            discovery.Advertise(profile);
            discovery.Announce(profile);
            try
            {
                while (true)
                {
                    // Cancellation makes Task.Delay throw, which ends the loop; the empty catch
                    // then lets Unadvertise withdraw the current profile.
                    await Task.Delay(RefreshInterval, cancellation).ConfigureAwait(false);
                    if (pinAdvertised() == pin) continue;
                    // A changed PIN offer is announced at once, so browsers see it without waiting
                    // for the records to expire.
                    discovery.Unadvertise(profile);
                    // The offer is a bool, so any inequality means it flipped; the profile is
                    // rebuilt because its TXT values are set when it is made.
                    pin = !pin;
                    profile = Profile(address, port, discoveryId, pin);
                    discovery.Advertise(profile);
                    discovery.Announce(profile);
                }
            }
            catch (OperationCanceledException) { }
            discovery.Unadvertise(profile);
        }
        catch (Exception error) when (MulticastUnavailable(error))
        {
            // Without multicast the device can still be paired by code or QR link.
        }
        finally
        {
            Own.TryRemove(discoveryId, out _);
        }
    }

    private static ServiceProfile Profile(IPAddress address, int port, string discoveryId, bool pin)
    {
        ServiceProfile profile = new(Environment.MachineName, ServiceName, (ushort)port, [address]);
        profile.AddProperty("id", discoveryId);
        profile.AddProperty("pin", pin ? "1" : "0");
        return profile;
    }

    public static Browse StartBrowse() => new();

    /// <summary>
    /// Asks the network for the peer's current records. Returns null when the peer doesn't answer
    /// within three seconds.
    /// </summary>
    public static async Task<Capabilities?> ResolveCapabilities(NearbyPeer peer, CancellationToken cancellation)
    {
        using Browse browse = new();
        // Thirty tries 100 ms apart give the three seconds; without multicast the loop never runs
        // and null returns at once, while cancellation throws.
        for (int attempt = 0; attempt < 30 && browse.IsAvailable; attempt++)
        {
            if (browse.Find(peer.FullName) is { } found) return found;
            await Task.Delay(100, cancellation).ConfigureAwait(false);
        }
        return null;
    }

    internal sealed class Browse : IDisposable
    {
        private readonly MulticastService? multicast;
        private readonly ServiceDiscovery? discovery;
        /// <summary>
        /// Keyed by instance name without the trailing dot, case ignored; Seen holds the time of
        /// the last answer for Snapshot's age filter.
        /// </summary>
        private readonly ConcurrentDictionary<string, (Capabilities Peer, NearbyPeer Nearby, DateTime Seen)> found = new(StringComparer.OrdinalIgnoreCase);
        private readonly System.Threading.Timer? query;

        public bool IsAvailable { get; }

        public Browse()
        {
            try
            {
                multicast = PrivateNetworks();
                discovery = new ServiceDiscovery(multicast);
                discovery.ServiceInstanceDiscovered += (_, args) => Remember(args.Message);
                discovery.ServiceInstanceShutdown += (_, args) => found.TryRemove(args.ServiceInstanceName.ToString().TrimEnd('.'), out var _);
                multicast.Start();
                // Fires immediately and then every QueryInterval on a pool thread, so answers
                // arrive on other threads.
                query = new System.Threading.Timer(_ => Query(), null, TimeSpan.Zero, QueryInterval);
                IsAvailable = true;
            }
            catch (Exception error) when (MulticastUnavailable(error))
            {
                IsAvailable = false;
            }
        }

        private void Query()
        {
            try { discovery?.QueryServiceInstances(ServiceName); }
            catch (Exception error) when (error is System.Net.Sockets.SocketException or InvalidOperationException or ObjectDisposedException) { }
        }

        private void Remember(Makaretu.Dns.Message message)
        {
            // SRV, TXT and A records may come in either section, so both sections are searched
            // together.
            List<ResourceRecord> records = [.. message.Answers, .. message.AdditionalRecords];
            foreach (SRVRecord service in records.OfType<SRVRecord>())
            {
                string name = service.Name.ToString().TrimEnd('.');
                if (NearbyPeer.Parse(name) is not { } nearby) continue;
                string[] text = records.OfType<TXTRecord>().Where(record => record.Name == service.Name)
                    .SelectMany(record => record.Strings).ToArray();
                // For a TXT string "id=abc" this yields "abc"; the first such string wins.
                string? id = text.FirstOrDefault(entry => entry.StartsWith("id=", StringComparison.Ordinal))?[3..];
                // A peer that answers with no A record for its SRV target, for example with IPv6
                // records only, is skipped.
                IPAddress? address = records.OfType<ARecord>().FirstOrDefault(record => record.Name == service.Target)?.Address;
                if (id is null || address is null || Own.ContainsKey(id)) continue;
                // A zero TTL is a goodbye record, so the peer is dropped instead of stored.
                if (service.TTL == TimeSpan.Zero) { found.TryRemove(name, out _); continue; }
                // Overwriting refreshes Seen; the PIN flag is true only for the exact string
                // "pin=1".
                found[name] = (new Capabilities(new IPEndPoint(address, service.Port), text.Contains("pin=1")), nearby, DateTime.UtcNow);
            }
        }

        internal Capabilities? Find(string fullName) =>
            found.TryGetValue(fullName, out var entry) ? entry.Peer : null;

        /// <summary>
        /// Keeps entries seen in the last ten seconds, merges duplicates by NearbyPeer equality and
        /// sorts them by name, ignoring case.
        /// </summary>
        public NearbyPeer[] Snapshot() => found.Values
            .Where(entry => DateTime.UtcNow - entry.Seen < Stale)
            .Select(entry => entry.Nearby)
            .Distinct()
            .OrderBy(peer => peer.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        public void Dispose()
        {
            query?.Dispose();
            discovery?.Dispose();
            multicast?.Stop();
            multicast?.Dispose();
        }
    }
}
