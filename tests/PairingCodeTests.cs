/*
 * Checks that PairingCode prints a code back exactly as it was parsed, for cable codes, pairing
 * links and LAN codes. It also checks that malformed codes, public addresses and unknown prefixes
 * are refused, and that a secret is accepted in only one spelling.
 */
using System.IO;
using System.Net;
using Bellalia;
using Xunit;

namespace Bellalia.Tests;

public sealed class PairingCodeTests
{
    private static readonly string Secret = PairingCode.NewSecret();

    [Fact]
    public void CodesPrintBackAsParsedAndLinksAreAccepted()
    {
        string cable = "OW1C." + Secret;
        Assert.Equal(cable, PairingCode.Parse(cable).ToString());
        Assert.Equal(TransferMode.Cable, PairingCode.Parse(PairingCode.PairingLink(cable)).Mode);
        Assert.Equal(cable, PairingCode.Parse("bellalia://pair#" + cable).ToString());

        // c0a8d501 is the address in hex: c0 a8 d5 01 gives 192.168.213.1.
        string lan = $"OW2L.c0a8d501.8080.{PairingCode.NewSecret()}.{Secret}";
        PairingCode parsed = PairingCode.Parse(lan);
        Assert.Equal(TransferMode.Wireless, parsed.Mode);
        Assert.Equal(IPAddress.Parse("192.168.213.1"), parsed.Local!.Address);
        Assert.Equal(lan, parsed.ToString());
    }

    [Theory]
    [InlineData("OW1C.short")]
    [InlineData("OW2L.c0a8d501.08080.{0}.{0}")]
    [InlineData("OW2L.08080808.8080.{0}.{0}")]
    [InlineData("OW2L.C0A8D501.8080.{0}.{0}")]
    [InlineData("OW3X.{0}")]
    public void MalformedOrPublicCodesAreRefused(string format)
    {
        Assert.Throws<InvalidDataException>(() => PairingCode.Parse(string.Format(format, Secret)));
    }

    [Fact]
    public void SecretWithUnusedBitsSetIsRefused()
    {
        // The last character of a 43-character token carries two unused bits; only one spelling is valid.
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        // Flips the lowest bit of the last character's alphabet index, for example 'A' (0) to 'B'
        // (1), which changes only an unused bit.
        string other = Secret[..^1] + alphabet[alphabet.IndexOf(Secret[^1]) ^ 1];
        Assert.Throws<InvalidDataException>(() => PairingCode.Parse("OW1C." + other));
    }
}
