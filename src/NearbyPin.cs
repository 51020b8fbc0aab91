/*
 * Runs the PIN pairing exchange over a line-based connection, with Connect as the client and
 * Accept as the host. The messages go PIN1 to PIN6 in strict order: client key and commitment,
 * host key and commitment, client nonce, host nonce, then an encrypted pairing code from each
 * side. Both sides use the shared helpers to check each commitment, derive the same 32-byte key
 * from which the PIN is formatted, and seal their pairing code with AES-GCM under that key.
 * Protocol errors surface as InvalidDataException with one user-facing message, and the key is
 * zeroed once each exchange ends.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Bellalia;

/// <summary>
/// Pairs two devices on the same network with a six-digit PIN. Each side
/// contributes an ephemeral P-256 public key and a random nonce, and commits
/// to its nonce before the other side reveals its own. The PIN is derived
/// from the ECDH secret, both public keys and both nonces. The PIN itself
/// never crosses the socket in either direction.
///
/// The user gets three attempts to enter the PIN; after the third mismatch
/// the exchange is closed.
/// </summary>
static class NearbyPin
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);
    const int PublicKeyLength = 65;
    const int NonceLength = 16;
    const int EnvelopeNonceLength = 12;
    const int TagLength = 16;
    const int EnvelopeLineLimit = 256;

    /// <summary>
    /// Used as AES-GCM associated data: the client seals PIN5 with this and the host seals PIN6
    /// with HostContext.
    /// </summary>
    static ReadOnlySpan<byte> ClientContext => "Bellalia PIN Client v1"u8;
    static ReadOnlySpan<byte> HostContext => "Bellalia PIN Host v1"u8;

    public static async Task<PairingCode> Connect(
        IPEndPoint remote, PairingCode own, Func<int, CancellationToken, Task<string?>> enterPin,
        CancellationToken cancellation)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            // Port 0 gives an ephemeral source port on the address named by our own pairing code.
            client.Client.Bind(new IPEndPoint(own.Local.Address, 0));
            await client.ConnectAsync(remote.Address, remote.Port, cancellation).ConfigureAwait(false);
            using var wire = new LanWire.Connection(client.GetStream(), cancellation, Lifetime);
            var greeting = (await wire.ReadLine(128).ConfigureAwait(false)).Split(' ');
            // The greeting must be exactly "OWLAN1" and 32 lowercase hex characters, or the
            // exchange ends before any key is made.
            if (greeting is not ["OWLAN1", var peerToken] || !LanWire.IsLowerHex(peerToken, 32))
                throw InvalidPairing();
            using var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var clientPublic = ExportPublic(agreement);
            var clientNonce = RandomNumberGenerator.GetBytes(NonceLength);
            await wire.WriteLine(
                "PIN1 " + Convert.ToBase64String(clientPublic) + " " +
                Convert.ToBase64String(Commit(clientPublic, clientNonce))).ConfigureAwait(false);

            var (hostPublic, hostCommitment) = ReadCommitment(await wire.ReadLine(160).ConfigureAwait(false), "PIN2");
            // A host key equal to the client's own is rejected before the client reveals its
            // nonce.
            if (hostPublic.AsSpan().SequenceEqual(clientPublic))
                throw InvalidPairing();
            await wire.WriteLine("PIN3 " + Convert.ToBase64String(clientNonce)).ConfigureAwait(false);
            var hostNonce = ReadValue(await wire.ReadLine(128).ConfigureAwait(false), "PIN4", NonceLength);
            CheckCommitment(hostPublic, hostNonce, hostCommitment);
            // The host key is the ECDH peer, while client and host keys go in the same order
            // Accept uses, so both sides derive the same key.
            var key = DeriveKey(agreement, hostPublic, clientPublic, hostPublic, clientNonce, hostNonce);
            try
            {
                var expected = FormatPin(key);
                var matched = false;
                // enterPin is told 3, then 2, then 1 attempts remaining. A wrong guess sends
                // nothing to the host.
                for (var remaining = 3; remaining > 0; remaining--)
                {
                    var guess = await enterPin(remaining, cancellation).ConfigureAwait(false);
                    if (guess is null) throw new OperationCanceledException(cancellation);
                    // The format check comes first, so FixedTimeEquals only compares two six-byte
                    // arrays; "12345" or "12a456" fails without comparing.
                    if (guess.Length == 6 && guess.All(digit => digit is >= '0' and <= '9') &&
                        CryptographicOperations.FixedTimeEquals(
                            Encoding.ASCII.GetBytes(guess), Encoding.ASCII.GetBytes(expected)))
                    {
                        matched = true;
                        break;
                    }
                }

                if (!matched)
                    throw new InvalidDataException("The code didn’t match. Start pairing again on both devices.");

                // PIN5 is only sent after a match, and the host waits for it.
                await wire.WriteLine("PIN5 " + Encrypt(own, key, ClientContext)).ConfigureAwait(false);
                var peer = Decrypt(
                    ReadEnvelope(await wire.ReadLine(EnvelopeLineLimit).ConfigureAwait(false), "PIN6"), key, HostContext);
                // The host's code must name the exact address and port just dialled, and a token
                // equal to our own is rejected, so a device cannot pair with itself.
                if (!peer.Local.Address.Equals(remote.Address) || peer.Local.Port != remote.Port ||
                    peer.Local.Token == own.Local.Token)
                    throw InvalidPairing();
                return peer;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
        catch (SocketException problem)
        {
            throw new IOException("Couldn’t reach the device. Check Wi-Fi and try again.", problem);
        }
        catch (Exception problem)
            when (problem is ArgumentException or CryptographicException)
        {
            // ArgumentException and CryptographicException, such as a failed GCM tag check, are
            // rewrapped with the standard pairing message.
            throw new InvalidDataException(InvalidPairing().Message, problem);
        }
    }

    /// <summary>
    /// The host side of Connect, step by step: the client's PIN1 arrives in line, the pairing is
    /// reserved, and the PIN is shown through approve. Only a client whose PIN matched sends its
    /// envelope, which must name the address the connection came from.
    /// </summary>
    public static async Task Accept(
        NetworkStream stream, string line, IPAddress address, PairingCode own, Func<IDisposable> reserve,
        Func<string, CancellationToken, Task<bool>> approve, CancellationToken approval, Action<PairingCode> pair,
        CancellationToken cancellation)
    {
        try
        {
            using var wire = new LanWire.Connection(stream, cancellation, Lifetime);
            // line is the PIN1 line the caller already read. It is parsed before reserve runs, so
            // a malformed request never takes the reservation.
            var (clientPublic, clientCommitment) = ReadCommitment(line, "PIN1");
            using var reservation = reserve();
            using var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var hostPublic = ExportPublic(agreement);
            var hostNonce = RandomNumberGenerator.GetBytes(NonceLength);
            // Our commitment goes out before the client reveals its nonce, as Connect expects.
            await wire.WriteLine(
                "PIN2 " + Convert.ToBase64String(hostPublic) + " " +
                Convert.ToBase64String(Commit(hostPublic, hostNonce))).ConfigureAwait(false);
            // The client's nonce must open its PIN1 commitment. If it doesn't, the host has sent
            // its commitment but never its nonce.
            var clientNonce = ReadValue(await wire.ReadLine(128).ConfigureAwait(false), "PIN3", NonceLength);
            CheckCommitment(clientPublic, clientNonce, clientCommitment);
            await wire.WriteLine("PIN4 " + Convert.ToBase64String(hostNonce)).ConfigureAwait(false);
            // The client's key is the peer key for ECDH; the context keeps the client-then-host order.
            var key = DeriveKey(agreement, clientPublic, clientPublic, hostPublic, clientNonce, hostNonce);
            try
            {
                // Only an explicit approval lets the exchange go on; a refusal closes it.
                if (!await approve(FormatPin(key), approval).ConfigureAwait(false))
                    return;
                var peer = Decrypt(
                    ReadEnvelope(await wire.ReadLine(EnvelopeLineLimit).ConfigureAwait(false), "PIN5"), key, ClientContext);
                // Only the address is checked: the client connects from an ephemeral port, while
                // its envelope carries the port it listens on.
                if (!peer.Local.Address.Equals(address) || peer.Local.Token == own.Local.Token)
                    throw InvalidPairing();
                // pair runs before PIN6 is written, so a failed write leaves the pairing already
                // passed to pair.
                pair(peer);
                await wire.WriteLine("PIN6 " + Encrypt(own, key, HostContext)).ConfigureAwait(false);
                // The client closes the connection once it has read our details.
                await WaitForDisconnect(stream, cancellation).ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
        catch (Exception problem)
            when (problem is ArgumentException or CryptographicException)
        {
            throw new InvalidDataException(InvalidPairing().Message, problem);
        }
    }

    static async Task WaitForDisconnect(NetworkStream stream, CancellationToken cancellation)
    {
        var nothingAccepted = new byte[1];
        try
        { await stream.ReadAsync(nothingAccepted, cancellation).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (IOException) { }
    }

    /// <summary>Uncompressed P-256 point.</summary>
    static byte[] ExportPublic(ECDiffieHellman agreement)
    {
        var point = agreement.ExportParameters(false).Q;
        // The byte 4 is followed by X and Y, 32 bytes each for P-256, giving the 65 bytes
        // ReadCommitment expects.
        return [4, .. point.X!, .. point.Y!];
    }

    static byte[] Commit(byte[] publicKey, byte[] nonce) => SHA256.HashData([.. publicKey, .. nonce]);

    static void CheckCommitment(byte[] publicKey, byte[] nonce, byte[] commitment)
    {
        if (!CryptographicOperations.FixedTimeEquals(Commit(publicKey, nonce), commitment))
            throw InvalidPairing();
    }

    /// <summary>
    /// The PIN depends on both ephemeral public keys and both nonces.
    /// </summary>
    static byte[] DeriveKey(
        ECDiffieHellman agreement, byte[] remote, byte[] client, byte[] host,
        byte[] clientNonce, byte[] hostNonce)
    {
        // Rebuilds the peer point from its 65-byte form: bytes 1 to 32 are X and 33 to 64 are Y.
        using var other = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = remote[1..33], Y = remote[33..PublicKeyLength] },
        });
        var shared = agreement.DeriveRawSecretAgreement(other.PublicKey);
        try
        {
            // The HMAC input is a 15-byte label, the 65-byte client key, the 65-byte host key and
            // two 16-byte nonces, 177 bytes in all. The raw ECDH secret is the HMAC key, and the
            // 32-byte result is both the PIN source and the AES-256 key.
            var context = new List<byte>("Bellalia PIN v1"u8.ToArray());
            context.AddRange(client); context.AddRange(host);
            context.AddRange(clientNonce); context.AddRange(hostNonce);
            return HMACSHA256.HashData(shared, context.ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>
    /// The first four bytes are read big-endian, reduced modulo one million and zero-padded: a key
    /// starting 00 00 30 39 gives 12345 and the PIN "012345".
    /// </summary>
    static string FormatPin(byte[] key) =>
        (BinaryPrimitives.ReadUInt32BigEndian(key) % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    static (byte[] Public, byte[] Commitment) ReadCommitment(string line, string action)
    {
        var parts = line.Split(' ');
        // Exactly three space-separated fields with the expected tag are needed; a doubled space
        // yields an empty field and fails.
        if (parts is not [var received, var publicKey, var commitment] || received != action)
            throw InvalidPairing();
        var key = Decode(publicKey, PublicKeyLength);
        if (key[0] != 4)
            throw InvalidPairing();
        return (key, Decode(commitment, 32));
    }

    static byte[] ReadValue(string line, string action, int length)
    {
        var parts = line.Split(' ');
        if (parts is not [var received, var value] || received != action)
            throw InvalidPairing();
        return Decode(value, length);
    }

    static byte[] ReadEnvelope(string line, string action)
    {
        var parts = line.Split(' ');
        if (parts is not [var received, var encrypted] || received != action)
            throw InvalidPairing();
        return Decode(encrypted);
    }

    static byte[] Decode(string encoded, int? length = null)
    {
        try
        {
            var bytes = Convert.FromBase64String(encoded);
            // Re-encoding must reproduce the input exactly, so only canonical Base64 passes, and
            // whitespace or non-zero padding bits are rejected.
            if ((length is { } needed && bytes.Length != needed) ||
                Convert.ToBase64String(bytes) != encoded)
                throw InvalidPairing();
            return bytes;
        }
        catch (FormatException problem)
        {
            throw new InvalidDataException(InvalidPairing().Message, problem);
        }
    }

    /// <summary>
    /// AES-GCM encrypts the pairing code. The direction context keeps a client
    /// envelope from being accepted as the host’s envelope even though both
    /// envelopes use the same PIN-derived key.
    /// </summary>
    static string Encrypt(PairingCode code, byte[] key, ReadOnlySpan<byte> context)
    {
        var bytes = Encoding.UTF8.GetBytes(code.ToString());
        try
        {
            // The envelope holds a 12-byte nonce, then ciphertext as long as the UTF-8 text, then
            // a 16-byte tag; a 40-byte code gives 68 bytes.
            var envelope = new byte[EnvelopeNonceLength + bytes.Length + TagLength];
            var nonce = envelope.AsSpan(0, EnvelopeNonceLength);
            RandomNumberGenerator.Fill(nonce);
            using var gcm = new AesGcm(key, TagLength);
            gcm.Encrypt(nonce, bytes, envelope.AsSpan(EnvelopeNonceLength, bytes.Length), envelope.AsSpan(^TagLength), context);
            return Convert.ToBase64String(envelope);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    static PairingCode Decrypt(byte[] envelope, byte[] key, ReadOnlySpan<byte> context)
    {
        var cipherLength = envelope.Length - EnvelopeNonceLength - TagLength;
        // An envelope of 28 bytes or fewer holds no ciphertext and is rejected before decryption.
        if (cipherLength <= 0)
            throw InvalidPairing();
        var bytes = new byte[cipherLength];
        try
        {
            using var gcm = new AesGcm(key, TagLength);
            // A wrong key, altered bytes or the other direction's context fail the tag check and
            // throw CryptographicException.
            gcm.Decrypt(
                envelope.AsSpan(0, EnvelopeNonceLength), envelope.AsSpan(EnvelopeNonceLength, cipherLength),
                envelope.AsSpan(^TagLength), bytes, context);
            var text = Encoding.UTF8.GetString(bytes);
            var code = PairingCode.Parse(text);
            // The text must parse to a code with a Local endpoint and serialize back to the same
            // text, so any non-canonical form is refused.
            if (code.Local is null || code.ToString() != text)
                throw InvalidPairing();
            return code;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// A new exception is built on each call. Callers either throw it or take its Message when
    /// wrapping another exception.
    /// </summary>
    static InvalidDataException InvalidPairing() =>
        new("Couldn’t verify the nearby connection. Start pairing again on both devices.");
}
