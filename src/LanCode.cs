/*
 * Runs a line-based TCP exchange between paired devices on a local network. Each message after the
 * remote greeting carries an HMAC-SHA256 proof keyed by the decoded pairing token and bound to the
 * greeting's challenge. Check and ReplyToCheck are the two ends of a reachability probe. Send
 * reads the greeting, sends size, id and proof, waits for a verified READY, streams the raw bytes,
 * then waits for a verified OK. Connection supplies bounded ASCII line reads and idle timeouts,
 * and decoded token bytes are zeroed once each exchange finishes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;

namespace Bellalia;

internal static class LanWire
{
    /// <summary>
    /// 4 GiB, or 4,294,967,296 bytes.
    /// </summary>
    public const long MaxBytes = 4L * 1024 * 1024 * 1024;
    internal static readonly TimeSpan Idle = TimeSpan.FromSeconds(20);

    public static bool IsPrivate(IPAddress address)
    {
        byte[] value = address.GetAddressBytes();
        // Accepts only IPv4 in 10.x, 172.16–172.31 and 192.168.x; any IPv6 address has 16 bytes
        // and is rejected.
        return value is { Length: 4 } && (value[0] == 10 || (value[0] == 172 && value[1] is >= 16 and <= 31) || (value[0] == 192 && value[1] == 168));
    }

    public static bool IsLowerHex(string text, int length) =>
        text.Length == length && text.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The proof is 64 lowercase hex characters over the ASCII text "action challenge size id", so
    /// changing any field, including the action word, changes the proof.
    /// </summary>
    public static string Proof(byte[] token, string action, string challenge, string size, string id) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(token, Encoding.ASCII.GetBytes($"{action} {challenge} {size} {id}")));

    /// <summary>
    /// The hex shape check comes first so that Convert.FromHexString cannot throw on peer input.
    /// The byte comparison takes the same time wherever the first difference falls.
    /// </summary>
    public static bool Matches(string actual, string expected) =>
        IsLowerHex(actual, 64) && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actual), Convert.FromHexString(expected));

    internal static string DiscoveryId(string token)
    {
        byte[] value = PairingCode.Decode(token);
        // The finally block clears the decoded token even if hashing throws.
        try { return Convert.ToHexStringLower(SHA256.HashData(value)); }
        finally { CryptographicOperations.ZeroMemory(value); }
    }

    /// <summary>
    /// This differs from Proof by covering only the action and challenge, so CHECK proofs cannot be
    /// replayed as SEND proofs.
    /// </summary>
    private static string CheckProof(byte[] token, string action, string challenge) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(token, Encoding.ASCII.GetBytes(action + " " + challenge)));

    public static async Task<bool> Check(LanEndpoint endpoint, CancellationToken cancellation)
    {
        using TcpClient client = new(AddressFamily.InterNetwork);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The whole probe, connect included, shares one five-second deadline that is also linked
        // to the caller's token.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await client.ConnectAsync(endpoint.Address, endpoint.Port, deadline.Token).ConfigureAwait(false);
            using Connection connection = new(client.GetStream(), deadline.Token);
            string[] hello = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
            // The greeting must be exactly two space-separated fields, with a 32-character
            // lowercase hex challenge.
            if (hello is not ["OWLAN1", { } challenge] || !IsLowerHex(challenge, 32)) return false;
            byte[] token = PairingCode.Decode(endpoint.Token);
            try
            {
                await connection.WriteLine("CHECK " + CheckProof(token, "CHECK", challenge)).ConfigureAwait(false);
                string[] reply = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
                // The reply proof uses the action "CHECKED", so a peer cannot echo back the CHECK
                // proof it received.
                return reply is ["CHECKED", { } proof] && Matches(proof, CheckProof(token, "CHECKED", challenge));
            }
            finally { CryptographicOperations.ZeroMemory(token); }
        }
        catch (Exception error) when (error is SocketException or IOException or InvalidDataException) { return false; }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return false; }
    }

    internal static async ValueTask ReplyToCheck(Connection connection, string proof, string tokenText, string challenge)
    {
        byte[] token = PairingCode.Decode(tokenText);
        try
        {
            // On a wrong proof nothing is written, so the probing side sees no CHECKED line and
            // eventually times out.
            if (Matches(proof, CheckProof(token, "CHECK", challenge)))
                await connection.WriteLine("CHECKED " + CheckProof(token, "CHECKED", challenge)).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(token); }
    }

    public static async Task Send(LanEndpoint endpoint, TransferFile package, long size, string id, Action<long> progress, CancellationToken cancellation)
    {
        using TcpClient client = new(AddressFamily.InterNetwork) { NoDelay = true };
        using CancellationTokenSource connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Only the connect step is bounded by this 20-second limit. A socket failure is rewrapped
        // as IOException, but a connect timeout surfaces as OperationCanceledException.
        connect.CancelAfter(Idle);
        try { await client.ConnectAsync(endpoint.Address, endpoint.Port, connect.Token).ConfigureAwait(false); }
        catch (SocketException error) { throw new IOException("Couldn’t reach the receiver. Keep Bellalia open on both devices and check the Wi-Fi connection.", error); }

        using Connection connection = new(client.GetStream(), cancellation);
        string[] hello = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
        if (hello is not ["OWLAN1", { } challenge] || !IsLowerHex(challenge, 32))
            throw new InvalidDataException("The receiver did not recognize this Wi-Fi connection. Ask for a new pairing code.");
        byte[] token = PairingCode.Decode(endpoint.Token);
        try
        {
            string length = size.ToString(System.Globalization.CultureInfo.InvariantCulture);
            await using FileStream source = TransferPackage.OpenRead(package.Path);
            // The file length must equal the announced size, because the receiver is told the
            // exact byte count before any data is sent.
            if (source.Length != size) throw new InvalidDataException("A file changed during preparation. Select it and try again.");
            await connection.WriteLine($"SEND {length} {id} {Proof(token, "SEND", challenge, length, id)}").ConfigureAwait(false);
            string[] reply = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
            if (reply is not ["READY", { } ready] || !Matches(ready, Proof(token, "READY", challenge, length, id)))
                throw new InvalidDataException("Couldn’t verify the receiver. Ask for a new pairing code.");

            byte[] buffer = new byte[64 * 1024];
            long sent = 0;
            // Progress first reports 0 and then the running total after each chunk.
            progress(0);
            while (sent < size)
            {
                // Chunks are at most 64 KiB, so a size of 150,000 is sent as 65,536, 65,536 and
                // 18,928.
                int count = (int)Math.Min(size - sent, buffer.Length);
                await source.ReadExactlyAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
                await connection.Write(buffer.AsMemory(0, count)).ConfigureAwait(false);
                sent += count;
                progress(sent);
            }
            string[] result = (await connection.ReadLine().ConfigureAwait(false)).Split(' ');
            if (result is not ["OK", { } ok] || !Matches(ok, Proof(token, "OK", challenge, length, id)))
                throw new IOException("The receiver couldn’t confirm the file. Retry the transfer.");
        }
        finally { CryptographicOperations.ZeroMemory(token); }
    }

    /// <summary>
    /// Disposing a Connection releases only its timer source; the stream belongs to the caller.
    /// </summary>
    internal sealed class Connection(NetworkStream stream, CancellationToken cancellation) : IDisposable
    {
        private readonly CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

        public async Task<string> ReadLine()
        {
            byte[] bytes = new byte[128];
            // Each read or write restarts the 20-second timer, so the limit applies to idle gaps
            // rather than to the whole transfer.
            timeout.CancelAfter(Idle);
            // Reading one byte at a time never consumes bytes beyond the newline, such as raw file
            // data that follows a command. A line holds at most 127 characters.
            for (int index = 0; index < bytes.Length; index++)
            {
                if (await stream.ReadAsync(bytes.AsMemory(index, 1), timeout.Token).ConfigureAwait(false) == 0)
                    throw new IOException("The Wi-Fi connection closed. Keep Bellalia open and use a current pairing code.");
                if (bytes[index] == 10) return Encoding.ASCII.GetString(bytes, 0, index);
                // Any byte outside printable ASCII, including a carriage return, rejects the line,
                // as does running out of the 128-byte buffer.
                if (bytes[index] is < 32 or > 126) break;
            }
            throw new InvalidDataException("The device sent an invalid Wi-Fi transfer response.");
        }

        public ValueTask WriteLine(string line) => Write(Encoding.ASCII.GetBytes(line + "\n"));
        public ValueTask<int> Read(Memory<byte> bytes)
        {
            timeout.CancelAfter(Idle);
            return stream.ReadAsync(bytes, timeout.Token);
        }
        public ValueTask Write(ReadOnlyMemory<byte> bytes)
        {
            timeout.CancelAfter(Idle);
            return stream.WriteAsync(bytes, timeout.Token);
        }
        public void Dispose() => timeout.Dispose();
    }
}
