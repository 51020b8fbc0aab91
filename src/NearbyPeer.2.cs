using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Bellalia;

/// <summary>
/// A device found on the local network, shown so the user can pick one when signing in.
/// </summary>
internal sealed record NearbyPeer
{
    /// <summary>Advertised as an mDNS service.</summary>
    public const string ServiceType = "_bellalia._tcp.local";

    /// <summary>"user-laptop._bellalia._tcp.local" — the full service instance name.</summary>
    public string FullName { get; init; }

    /// <summary>The hostname / display name the peer announced, e.g. "user-laptop".</summary>
    public string Name { get; init; }

    public NearbyPeer(string FullName, string Name)
    {
        this.FullName = FullName;
        this.Name = Name;
    }

    public void Deconstruct(out string FullName, out string Name)
    {
        FullName = this.FullName;
        Name = this.Name;
    }

    public static NearbyPeer Parse(string name)
    {
        // A fully qualified DNS name may end in a root dot, so it is removed first and FullName is
        // kept without it.
        var trimmed = name.TrimEnd('.');
        const string suffix = "._bellalia._tcp.local";
        if (!trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            return null;

        // mDNS escapes a dot in an instance name as `\.`, so a hostname with dots has to
        // un-escape here before it can tell name and suffix apart. And the name comes off
        // the network, so anything that is not printable is dropped rather than displayed
        var instance = trimmed[..^suffix.Length];
        var sb = new StringBuilder();
        // The display name is capped at 64 kept characters; input after that is ignored rather
        // than rejected.
        for (var i = 0; i < instance.Length && sb.Length < 64; i++)
        {
            var c = instance[i];
            if (c == '\\' && i + 1 < instance.Length &&
                (instance[i + 1] == '.' || instance[i + 1] == '\\'))
            {
                // Only `\.` and `\\` are unescaped, so "a\.b._bellalia._tcp.local." gives "a.b";
                // any other backslash is kept as written.
                c = instance[++i];
            }
            // Format characters are dropped as well as control ones, because they are invisible
            // when shown.
            if (!char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
                sb.Append(c);
        }
        var peerName = sb.ToString().Trim();
        // A name that is empty after filtering and trimming, such as one made only of spaces,
        // yields null like a wrong suffix does.
        return peerName.Length == 0 ? null : new NearbyPeer(trimmed, peerName);
    }

    /// <summary>True if the endpoint has both the port and the address of the given code.</summary>
    public bool Matches(LanEndpoint code, IPEndPoint endpoint) =>
        code.Port == endpoint.Port && code.Address.Equals(endpoint.Address);
}
