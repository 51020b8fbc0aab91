/*
 * Holds the pairing code two devices share and converts it to and from text. ToString picks one of
 * three dot-separated layouts by which optional values are set, and Parse accepts only those
 * layouts, optionally behind the web or app link prefix. Secrets are 32 random bytes in unpadded
 * URL-safe base64, which Encode and Decode convert.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Bellalia;

internal enum TransferMode { Wireless, Cable }

internal sealed record PairingCode(
    string Secret,
    string? Room = null,
    string? JoinCode = null,
    LanEndpoint? Local = null)
{
    public const string DownloadUrl = "https://downloads.example/bellalia/";

    private const string PairingPrefix = DownloadUrl + "#pair=";
    private const string AppPairingPrefix = "bellalia://pair#";
    private static readonly Regex Identifier = new(@"\A[A-Za-z0-9_-]{16,64}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Token = new(@"\A[A-Za-z0-9_-]{43}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// A code with neither a room nor a local endpoint can only be used by cable.
    /// </summary>
    public TransferMode Mode => Room is not null || Local is not null
        ? TransferMode.Wireless
        : TransferMode.Cable;

    public override string ToString() => Local is { } local
        ? $"OW2L.{Convert.ToHexStringLower(local.Address.GetAddressBytes())}." +
          $"{local.Port.ToString(CultureInfo.InvariantCulture)}.{local.Token}.{Secret}"
        : Room is not null ? $"OW1W.{Room}.{JoinCode}.{Secret}" : "OW1C." + Secret;

    public static bool IsIdentifier(string value) => Identifier.IsMatch(value);

    public static bool IsToken(string value) => Token.IsMatch(value);

    /// <summary>
    /// 32 bytes make 44 base64 characters ending in one '=', so trimming leaves the 43 characters
    /// that Token requires.
    /// </summary>
    public static string NewSecret() =>
        Encode(RandomNumberGenerator.GetBytes(32));

    public static string PairingLink(string code) => PairingPrefix + code;

    public static PairingCode Parse(string input)
    {
        string value = input.Trim();
        if (value.StartsWith(PairingPrefix, StringComparison.Ordinal))
        {
            value = value[PairingPrefix.Length..];
        }
        else if (value.StartsWith(AppPairingPrefix, StringComparison.Ordinal))
        {
            value = value[AppPairingPrefix.Length..];
        }

        string[] parts = value.Split('.');
        if (parts.Length == 2 && parts[0] == "OW1C" && ValidSecret(parts[1]))
        {
            return new PairingCode(parts[1]);
        }

        if (parts.Length == 4 && parts[0] == "OW1W" &&
            IsIdentifier(parts[1]) && IsToken(parts[2]) && ValidSecret(parts[3]))
        {
            return new PairingCode(parts[3], parts[1], parts[2]);
        }

        // NumberStyles.None rejects signs and spaces, and comparing the port text with its
        // formatted value rejects leading zeros, so 080 fails even though it parses as 80.
        if (parts.Length == 5 && parts[0] == "OW2L" &&
            LanWire.IsLowerHex(parts[1], 8) &&
            int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int port) &&
            port is > 0 and <= 65535 &&
            parts[2] == port.ToString(CultureInfo.InvariantCulture) &&
            ValidSecret(parts[3]) && ValidSecret(parts[4]))
        {
            IPAddress address = new(Convert.FromHexString(parts[1]));
            // An address that LanWire.IsPrivate rejects falls through to the exception below.
            if (LanWire.IsPrivate(address))
            {
                return new PairingCode(parts[4], Local: new LanEndpoint(address, port, parts[3]));
            }
        }

        throw new InvalidDataException("Paste the full pairing code from the receiving device.");
    }

    /// <summary>
    /// Appending one '=' restores the padding Encode trims from a 32-byte value: 43 characters
    /// become 44.
    /// </summary>
    public static byte[] Decode(string value) =>
        Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=");

    private static string Encode(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static bool ValidSecret(string value)
    {
        if (!IsToken(value)) return false;
        byte[] bytes = Decode(value);
        // Re-encoding must give back the same text, which rejects tokens whose last character
        // carries nonzero unused bits; the decoded bytes are zeroed either way.
        try { return bytes.Length == 32 && Encode(bytes) == value; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
