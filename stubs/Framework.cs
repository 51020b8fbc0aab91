// Stand-ins for .NET 8+ members that net48 lacks and the Polyfill package leaves out:
// HMACSHA256.HashData, TcpListener.AcceptTcpClientAsync with a token, array ranges (RuntimeHelpers.GetSubArray), AsSpan from an Index,
// await using on FileStream, TextBox.PlaceholderText, ApplicationConfiguration.Initialize and
// Control.LogicalToDeviceUnits.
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

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Forms.TextBox, System.Windows.Forms.Label> Hints = new();

        extension(System.Windows.Forms.TextBox box)
        {
            /// <summary>Grey hint text shown while the box is empty and not focused.</summary>
            public string PlaceholderText
            {
                get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
                set
                {
                    if (!Hints.TryGetValue(box, out var hint))
                    {
                        hint = new System.Windows.Forms.Label
                        {
                            Dock = System.Windows.Forms.DockStyle.Fill,
                            ForeColor = System.Drawing.SystemColors.GrayText,
                            Cursor = System.Windows.Forms.Cursors.IBeam,
                        };
                        void Update() => hint.Visible = box.TextLength == 0 && !box.Focused;
                        hint.Click += (_, _) => box.Focus();
                        box.TextChanged += (_, _) => Update();
                        box.GotFocus += (_, _) => Update();
                        box.LostFocus += (_, _) => Update();
                        box.Controls.Add(hint);
                        Hints.Add(box, hint);
                        Update();
                    }
                    hint.Text = value;
                }
            }
        }

        public static Span<T> AsSpan<T>(this T[] array, Index startIndex) =>
            MemoryExtensions.AsSpan(array, startIndex.GetOffset(array.Length));
    }
}

namespace Bellalia
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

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

namespace Bellalia
{
    // Mono's Windows Forms has no Control.LogicalToDeviceUnits (.NET 4.7). It draws at a fixed
    // 96 DPI, where a logical unit is one pixel.
    internal sealed partial class TransferWindow
    {
        private new int LogicalToDeviceUnits(int value) => value;

        private sealed partial class SurfaceButton
        {
            private new int LogicalToDeviceUnits(int value) => value;
        }

        private sealed partial class PlatformMesh
        {
            private new int LogicalToDeviceUnits(int value) => value;
        }

        private sealed partial class DeviceArt
        {
            private new int LogicalToDeviceUnits(int value) => value;
        }
    }
}
