/*
 * Implements the client side of a line-based TCP protocol for paired devices on a local network,
 * plus the receiver-side replies for the check and unpair actions. Every exchange starts when the
 * receiver sends "OWLAN1" and a 32-hex-digit challenge. The sender answers with an action line
 * whose proof is an HMAC-SHA256 keyed by the decoded endpoint token and bound to that challenge,
 * then checks the receiver's proof in the reply. Pairing also carries an AES-GCM envelope holding
 * a return pairing code. Sending a file adds a size and id to the proofs and streams the bytes
 * between READY and OK. Decoded token bytes are zeroed once each exchange ends.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Bellalia;

/// <summary>
/// Token is text that PairingCode.Decode turns into the key bytes used for the HMAC proofs and for
/// AES-GCM.
/// </summary>
internal sealed record LanEndpoint(IPAddress Address, int Port, string Token);
internal sealed record LanIncomingProgress(string PackageID, long ReceivedBytes, long TotalBytes, long Started);

internal static class LanWire
{
    /// <summary>
    /// 4 × 1024³ = 4,294,967,296 bytes.
    /// </summary>
    public const long MaxBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Default per-operation timeout for Connection, also used as Send's connect deadline.
    /// </summary>
    internal static readonly TimeSpan Idle = TimeSpan.FromSeconds(20);

    public static bool IsPrivate(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes is [10, _, _, _] or [172, >= 16 and <= 31, _, _] or [192, 168, _, _];
    }

    /// <summary>
    /// Uppercase digits are rejected, so a proof is accepted only in the exact form
    /// ToHexStringLower produces.
    /// </summary>
    public static bool IsLowerHex(string text, int length) =>
        text.Length == length && text.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The HMAC message is the ASCII text "action challenge size id", for example "SEND
    /// &lt;challenge&gt; 1048576 &lt;id&gt;", which ties the proof to one transfer's length and id.
    /// </summary>
    public static string Proof(byte[] token, string action, string challenge, string size, string id) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(token, Encoding.ASCII.GetBytes($"{action} {challenge} {size} {id}")));

    /// <summary>
    /// Checking the format first turns malformed or odd-length input into false instead of a
    /// FromHexString exception. FixedTimeEquals then compares the two 32-byte digests in time that
    /// does not depend on their contents.
    /// </summary>
    public static bool Matches(string actual, string expected) =>
        IsLowerHex(actual, 64) && CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(actual), Convert.FromHexString(expected));

    /// <summary>
    /// Returns the SHA-256 of the decoded token as 64 lowercase hex characters and wipes the
    /// decoded bytes afterwards.
    /// </summary>
    internal static string DiscoveryId(string token)
    {
        var bytes = PairingCode.Decode(token);
        try { return Convert.ToHexStringLower(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Same HMAC as Proof, but over "action challenge" alone. It is used for CHECK/CHECKED and
    /// UNPAIR/UNPAIRED.
    /// </summary>
    private static string CheckProof(byte[] token, string action, string challenge) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(token, Encoding.ASCII.GetBytes($"{action} {challenge}")));

    /// <summary>
    /// Putting the envelope text in the message binds the PAIRED reply to the exact envelope that
    /// was sent.
    /// </summary>
    internal static string PairProof(byte[] token, string challenge, string envelope) =>
        CheckProof(token, "PAIRED", challenge + " " + envelope);

    public static Task Connect(LanEndpoint endpoint, PairingCode returnCode, CancellationToken cancellation) =>
        ExchangeLinkRequest(endpoint, returnCode.Local.Address, "PAIR", "PAIRED", returnCode.ToString(), cancellation);

    public static Task Disconnect(LanEndpoint endpoint, IPAddress source, CancellationToken cancellation) =>
        ExchangeLinkRequest(endpoint, source, "UNPAIR", "UNPAIRED", null, cancellation);

    /// <summary>
    /// Connects from the source address, reads the challenge and sends the action line. It then
    /// requires the reply word plus a matching proof, and turns socket errors and its own timeout
    /// into IOException.
    /// </summary>
    private static async Task ExchangeLinkRequest(
        LanEndpoint endpoint, IPAddress source, string action, string response, string? returnCode,
        CancellationToken cancellation)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 5-second deadline covers the connect and both reads together. It is linked to the
        // caller's token so either can stop the exchange.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            // Port 0 lets the OS pick the port, while the connection leaves from the given local
            // address.
            client.Client.Bind(new IPEndPoint(source, 0));
            await client.ConnectAsync(endpoint.Address, endpoint.Port, deadline.Token).ConfigureAwait(false);
            using var connection = new Connection(client.GetStream(), deadline.Token);
            var challenge = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
            if (challenge is not ["OWLAN1", var value] || !IsLowerHex(value, 32))
                throw new InvalidDataException("The receiver did not recognize this Wi-Fi connection.");
            var token = PairingCode.Decode(endpoint.Token);
            try
            {
                // UNPAIR sends an HMAC proof as its payload, while PAIR sends the encrypted return
                // code.
                var envelope = returnCode is null
                    ? CheckProof(token, action, value)
                    : MakePairEnvelope(returnCode, value, token);
                var expected = returnCode is null
                    ? CheckProof(token, response, value)
                    : PairProof(token, value, envelope);
                await connection.WriteLine($"{action} {envelope}").ConfigureAwait(false);
                var verified = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
                // The reply must be exactly two space-separated words.
                if (verified is not [string reply, string proof] || reply != response || !Matches(proof, expected))
                    throw new InvalidDataException("Couldn’t verify the receiver. Ask for a new pairing code.");
            }
            finally { CryptographicOperations.ZeroMemory(token); }
        }
        catch (SocketException exception)
        {
            throw new IOException(
                "Couldn’t reach the receiver. Check your network and use a current pairing code.", exception);
        }
        catch (OperationCanceledException exception) when (!cancellation.IsCancellationRequested)
        {
            // Reached only when the 5-second deadline fired. A cancellation from the caller still
            // propagates as OperationCanceledException.
            throw new IOException(
                "The pairing request timed out. Make sure the other device is still receiving.", exception);
        }
    }

    /// <summary>
    /// Lays out nonce (12 bytes), ciphertext (same length as the code) and tag (16 bytes), then
    /// encodes them as Base64. A 20-character code gives 48 bytes, or 64 Base64 characters. The
    /// associated data ties the envelope to this connection's challenge.
    /// </summary>
    private static string MakePairEnvelope(string returnCode, string challenge, byte[] token)
    {
        var plaintext = Encoding.ASCII.GetBytes(returnCode);
        try
        {
            var envelope = new byte[12 + plaintext.Length + 16];
            var nonce = envelope.AsSpan(0, 12);
            var ciphertext = envelope.AsSpan(12, plaintext.Length);
            var tag = envelope.AsSpan(12 + plaintext.Length, 16);
            // A fresh random nonce for each envelope.
            RandomNumberGenerator.Fill(nonce);
            // The token bytes must be a valid AES key length, or the AesGcm constructor throws.
            using var cipher = new AesGcm(token, 16);
            cipher.Encrypt(nonce, plaintext, ciphertext, tag,
                Encoding.ASCII.GetBytes("BELLALIA-LINK1 " + challenge));
            return Convert.ToBase64String(envelope);
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// Reverses MakePairEnvelope using the same challenge-bound associated data. Decrypt throws
    /// when the tag does not verify.
    /// </summary>
    internal static PairingCode OpenPairEnvelope(string envelope, string challenge, byte[] token)
    {
        const int nonceLength = 12;
        const int tagLength = 16;
        var bytes = Convert.FromBase64String(envelope);
        // Any input of 28 bytes or fewer has no ciphertext and is rejected.
        var ciphertextLength = bytes.Length - nonceLength - tagLength;
        // Authenticated encryption can fail only for the wrong code, link secret, or a
        // corrupted message; all three look identical to a person who should rescan.
        if (ciphertextLength <= 0) throw new InvalidDataException("Invalid wireless pairing data.");
        var plaintext = new byte[ciphertextLength];
        try
        {
            using var cipher = new AesGcm(token, tagLength);
            cipher.Decrypt(bytes.AsSpan(0, nonceLength), bytes.AsSpan(nonceLength, ciphertextLength),
                bytes.AsSpan(nonceLength + ciphertextLength, tagLength), plaintext,
                Encoding.ASCII.GetBytes("BELLALIA-LINK1 " + challenge));
            var text = Encoding.ASCII.GetString(plaintext);
            var code = PairingCode.Parse(text);
            // The code must have a local part and re-serialize to exactly the decrypted text, so
            // other spellings that Parse would accept are refused.
            if (code.Local is null || code.ToString() != text)
                throw new InvalidDataException("Invalid wireless pairing code.");
            return code;
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// On a wrong proof this returns false and writes nothing, leaving the caller to decide how to
    /// end the connection.
    /// </summary>
    internal static async ValueTask<bool> ReplyToDisconnect(
        Connection connection, string proof, string tokenText, string challenge)
    {
        var token = PairingCode.Decode(tokenText);
        try
        {
            if (!Matches(proof, CheckProof(token, "UNPAIR", challenge))) return false;
            await connection.WriteLine("UNPAIRED " + CheckProof(token, "UNPAIRED", challenge)).ConfigureAwait(false);
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(token); }
    }

    /// <summary>
    /// Returns true only if the receiver answers CHECKED with a valid proof. Network, protocol and
    /// own-timeout failures give false, and only the caller's cancellation escapes. No source
    /// address is bound here.
    /// </summary>
    public static async Task<bool> Check(LanEndpoint endpoint, CancellationToken cancellation)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await client.ConnectAsync(endpoint.Address, endpoint.Port, deadline.Token).ConfigureAwait(false);
            using var connection = new Connection(client.GetStream(), deadline.Token);
            var challenge = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
            // Unlike the pairing path, a wrong greeting yields false rather than an exception.
            if (challenge is not ["OWLAN1", var value] || !IsLowerHex(value, 32)) return false;
            var token = PairingCode.Decode(endpoint.Token);
            try
            {
                await connection.WriteLine("CHECK " + CheckProof(token, "CHECK", value)).ConfigureAwait(false);
                var reply = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
                return reply is ["CHECKED", var proof] && Matches(proof, CheckProof(token, "CHECKED", value));
            }
            finally { CryptographicOperations.ZeroMemory(token); }
        }
        catch (Exception exception) when (exception is SocketException or IOException or InvalidDataException)
        {
            return false;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// On a mismatch nothing is written, so the sender's ReadLine waits until its deadline or the
    /// connection closes.
    /// </summary>
    internal static async ValueTask ReplyToCheck(
        Connection connection, string proof, string tokenText, string challenge)
    {
        var token = PairingCode.Decode(tokenText);
        try
        {
            if (Matches(proof, CheckProof(token, "CHECK", challenge)))
                await connection.WriteLine("CHECKED " + CheckProof(token, "CHECKED", challenge)).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(token); }
    }

    /// <summary>
    /// Streams the file after a SEND/READY exchange, then requires an OK proof over the same
    /// challenge, size and id.
    /// </summary>
    public static async Task Send(
        LanEndpoint endpoint, TransferFile package, long size, string id, Action<long> progress,
        CancellationToken cancellation)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Only the connect uses this 20-second deadline. After that, Connection applies Idle to
        // each operation, linked to the caller's token.
        connect.CancelAfter(Idle);
        try { await client.ConnectAsync(endpoint.Address, endpoint.Port, connect.Token).ConfigureAwait(false); }
        catch (SocketException exception)
        {
            throw new IOException(
                "Couldn’t reach the receiver. Keep Bellalia open on both devices and check the Wi-Fi connection.",
                exception);
        }
        using var connection = new Connection(client.GetStream(), cancellation);
        var challenge = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
        if (challenge is not ["OWLAN1", var value] || !IsLowerHex(value, 32))
            throw new InvalidDataException("The receiver did not recognize this Wi-Fi connection. Ask for a new pairing code.");
        var token = PairingCode.Decode(endpoint.Token);
        try
        {
            // Invariant culture keeps the length as plain ASCII digits, so both sides hash the
            // same text.
            var length = size.ToString(CultureInfo.InvariantCulture);
            await using var source = TransferPackage.OpenRead(package.Path);
            // The size declared in SEND and covered by the proof must equal the bytes that will be
            // streamed.
            if (source.Length != size) throw new InvalidDataException("A file changed during preparation. Select it and try again.");
            await connection.WriteLine($"SEND {length} {id} {Proof(token, "SEND", value, length, id)}").ConfigureAwait(false);
            var ready = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
            if (ready is not ["READY", var proof] || !Matches(proof, Proof(token, "READY", value, length, id)))
                throw new InvalidDataException("Couldn’t verify the receiver. Ask for a new pairing code.");
            // Sends in chunks of up to 64 KiB. For example, 150,000 bytes go as 65,536, 65,536 and
            // 18,928.
            var buffer = new byte[64 * 1024];
            long sent = 0;
            // Progress reports 0 first and then the cumulative byte count after each write.
            progress(0);
            while (sent < size)
            {
                var count = (int)Math.Min(size - sent, buffer.Length);
                // ReadExactlyAsync throws if the file ends before count bytes are read.
                await source.ReadExactlyAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
                await connection.Write(buffer.AsMemory(0, count)).ConfigureAwait(false);
                sent += count;
                progress(sent);
            }
            // The receiver must send OK within one Idle period after the last chunk.
            var complete = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
            if (complete is not ["OK", var confirmation] || !Matches(confirmation, Proof(token, "OK", value, length, id)))
                throw new IOException("The receiver couldn’t confirm the file. Retry the transfer.");
        }
        finally { CryptographicOperations.ZeroMemory(token); }
    }

    /// <summary>
    /// Wraps a stream with a token source linked to the caller's token. Each read or write calls
    /// CancelAfter again, which restarts the timer, so the limit applies to each operation rather
    /// than the whole exchange. Once the timer fires, every later operation fails. Disposing it
    /// does not dispose the stream.
    /// </summary>
    internal sealed class Connection : IDisposable
    {
        private readonly NetworkStream stream;
        private readonly TimeSpan? idle;
        private readonly CancellationTokenSource timeout;
        public Connection(NetworkStream stream, CancellationToken cancellation, TimeSpan? idle = null)
        {
            this.stream = stream;
            this.idle = idle;
            timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the newline is consumed, leaving following
        /// bytes for Read. The limit includes the newline, so a line carries at most 127
        /// characters. End of stream throws IOException, while overlong lines and non-printable
        /// bytes throw InvalidDataException.
        /// </summary>
        public async Task<string> ReadLine(int limit = 128)
        {
            var buffer = new byte[limit];
            timeout.CancelAfter(idle ?? Idle);
            for (var index = 0; index < buffer.Length; index++)
            {
                if (await stream.ReadAsync(buffer.AsMemory(index, 1), timeout.Token)
                    .ConfigureAwait(false) == 0)
                    throw new IOException(
                        "The Wi-Fi connection closed. Keep Bellalia open and use a current pairing code.");
                if (buffer[index] == '\n') return Encoding.ASCII.GetString(buffer, 0, index);
                // Carriage return is outside 32–126, so CRLF-terminated lines are rejected.
                if (buffer[index] is < 32 or > 126) break;
            }
            throw new InvalidDataException("The device sent an invalid Wi-Fi transfer response.");
        }

        /// <summary>
        /// Lines end with '\n' only, matching what ReadLine expects.
        /// </summary>
        public ValueTask WriteLine(string line) => Write(Encoding.ASCII.GetBytes(line + "\n"));
        /// <summary>
        /// May return fewer bytes than requested, and returns 0 at end of stream.
        /// </summary>
        public ValueTask<int> Read(Memory<byte> bytes)
        {
            timeout.CancelAfter(idle ?? Idle);
            return stream.ReadAsync(bytes, timeout.Token);
        }
        public ValueTask Write(ReadOnlyMemory<byte> bytes)
        {
            timeout.CancelAfter(idle ?? Idle);
            return stream.WriteAsync(bytes, timeout.Token);
        }
        public void Dispose() => timeout.Dispose();
    }
}
