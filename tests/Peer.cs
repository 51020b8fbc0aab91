/*
 * Acts both as the test side and as the peer program. Start runs this same assembly under mono in
 * the bellalia-b namespace and collects its output lines into a queue, and Next or Reports take
 * the first line with a given prefix. In the child, Main creates a Wi-Fi invite and prints CODE.
 * It prints RECEIVED with a file's hash for each file it restores and PAIRED whenever its pairing
 * changes. It exits once the test closes its standard input.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Bellalia;
using Polyfills;

namespace Bellalia.Tests;

/// <summary>
/// The second device of the Wi-Fi tests: started in the other network namespace, it receives
/// through its own PairedTransfer and reports on standard output what it sees.
/// </summary>
internal sealed class Peer : IDisposable
{
    private readonly Process process;
    private readonly BlockingQueue lines = new();

    public string Code { get; }

    private Peer(string directory)
    {
        process = Process.Start(new ProcessStartInfo("ip", $"netns exec bellalia-b mono \"{new Uri(typeof(Peer).Assembly.CodeBase).LocalPath}\" \"{directory}\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        // Lines arrive on a background thread; null Data marks the end of the stream and is
        // skipped.
        process.OutputDataReceived += (_, line) => { if (line.Data is not null) lines.Add(line.Data); };
        process.BeginOutputReadLine();
        // Blocks until the child prints its code; [5..] strips "CODE ".
        Code = Next("CODE ")[5..];
    }

    public static Peer Start(string directory) => new(directory);

    /// <summary>The next line that starts with prefix, within twenty seconds.</summary>
    public string Next(string prefix) => lines.Take(prefix, TimeSpan.FromSeconds(20)) ?? throw new TimeoutException("The peer reported no " + prefix);

    /// <summary>
    /// Lets a test assert that a line never arrives within the wait.
    /// </summary>
    public bool Reports(string prefix, TimeSpan wait) => lines.Take(prefix, wait) is not null;

    public void Dispose()
    {
        // Closing standard input ends ReadToEnd in the child, so it leaves its loop and exits;
        // after five seconds it is killed.
        process.StandardInput.Close();
        if (!process.WaitForExit(5000)) process.Kill();
        process.Dispose();
    }

    private sealed class BlockingQueue
    {
        private readonly List<string> items = [];

        public void Add(string item) { lock (items) { items.Add(item); Monitor.PulseAll(items); } }

        public string? Take(string prefix, TimeSpan wait)
        {
            DateTime end = DateTime.UtcNow + wait;
            lock (items)
                while (true)
                {
                    // Takes the first line with the prefix, not the oldest line, so lines of other
                    // kinds stay queued for later calls.
                    int index = items.FindIndex(item => item.StartsWith(prefix, StringComparison.Ordinal));
                    if (index >= 0) { string found = items[index]; items.RemoveAt(index); return found; }
                    TimeSpan left = end - DateTime.UtcNow;
                    // Monitor.Wait releases the lock until Add pulses it or the time left runs
                    // out; a timeout gives null.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(items, left)) return null;
                }
        }
    }

    public static string Hash(string path) => Convert.ToHexStringLower(SHA256.Create().ComputeHash(File.ReadAllBytes(path)));

    private static int Main(string[] args)
    {
        using PairedTransfer device = new(args[0], null);
        object output = new();
        // The lock keeps lines from the receive handler and the main loop from mixing.
        void Say(string line) { lock (output) Console.Out.WriteLine(line); Console.Out.Flush(); }
        device.WirelessPackageReady += async () =>
            await device.ReceivePendingWireless(new Progress<TransferProgressSnapshot>(), CancellationToken.None,
                file => Say($"RECEIVED {file.Name} {Hash(file.Path)}"));
        device.CreateInvite(TransferMode.Wireless, CancellationToken.None).GetAwaiter().GetResult();
        Say("CODE " + device.LastInvite(TransferMode.Wireless));
        string? paired = null;
        // ReadToEnd returns only when the test closes standard input, and until then the loop
        // checks the pairing every 100 ms.
        Task input = Task.Run(() => Console.In.ReadToEnd());
        while (!input.Wait(100))
        {
            // Prints only on a change, and a null code prints as "PAIRED " with nothing after it.
            if (device.PairedWirelessCode == paired) continue;
            paired = device.PairedWirelessCode;
            Say("PAIRED " + paired);
        }
        return 0;
    }
}
