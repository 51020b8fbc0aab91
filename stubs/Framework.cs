// Stand-ins for .NET 8+ members that net48 lacks and the Polyfill package leaves out:
// HMACSHA256.HashData, TcpListener.AcceptTcpClientAsync with a token, array ranges (RuntimeHelpers.GetSubArray), AsSpan from an Index,
// await using on FileStream, TextBox.PlaceholderText and ApplicationConfiguration.Initialize.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace System
{
    internal static class FrameworkExtensions
    {
        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using HMACSHA256 hash = new(key);
                return hash.ComputeHash(source);
            }
        }

        /// <summary>Waits for a connection until the token ends, leaving no accept pending after it.</summary>
        public static async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(this System.Net.Sockets.TcpListener listener, CancellationToken cancellation)
        {
            while (!listener.Pending())
                await Task.Delay(50, cancellation).ConfigureAwait(false);
            return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
        }

        public static Span<T> AsSpan<T>(this T[] array, Index startIndex) =>
            MemoryExtensions.AsSpan(array, startIndex.GetOffset(array.Length));
    }
}

namespace Bellalia
{
    /// <summary>A FileStream that can be disposed with await using.</summary>
    internal sealed class FileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        : System.IO.FileStream(path, mode, access, share, bufferSize, options), IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            Dispose();
            return default;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            (int offset, int length) = range.GetOffsetAndLength(array.Length);
            T[] result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
