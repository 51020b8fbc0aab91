/*
 * Turns a full service instance name ending in the _bellalia._tcp.local type into a peer with a
 * short readable name. It returns null when the name belongs to another service or leaves nothing
 * to show; Matches compares an endpoint's address and port with a socket endpoint.
 */
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Text;

namespace Bellalia;

/// <summary>A discovered network service instance with its readable name.</summary>
sealed record NearbyPeer(string FullName, string Name)
{
    public const string ServiceType = "_bellalia._tcp.local";

    public static NearbyPeer? Parse(string name)
    {
        var fullName = name.TrimEnd('.');
        if (!fullName.EndsWith($".{ServiceType}", StringComparison.OrdinalIgnoreCase))
            return null;
        var instance = fullName[..^$".{ServiceType}".Length];
        var builder = new StringBuilder();
        // At most 64 characters are kept, counted before trimming. A backslash before a dot or
        // backslash is dropped, so "Den\.TV" reads "Den.TV", and control and format characters are
        // skipped.
        for (var at = 0; at < instance.Length && builder.Length < 64; at++)
        {
            var current = instance[at];
            if (current == '\\' && at + 1 < instance.Length && instance[at + 1] is '.' or '\\')
                current = instance[++at];
            if (!char.IsControl(current) &&
                char.GetUnicodeCategory(current) != UnicodeCategory.Format)
                builder.Append(current);
        }
        var visibleName = builder.ToString().Trim();
        // A label made only of spaces or invisible characters yields null.
        return visibleName is [] ? null : new(fullName, visibleName);
    }

    public bool Matches(LanEndpoint code, IPEndPoint endpoint) =>
        code.Port == endpoint.Port && code.Address.Equals(endpoint.Address);
}
