/*
 * Seals files into TransferPackage files and opens them again, each test inside its own temporary
 * folder. The tests check that a round trip gives back the same bytes and name, and that restoring
 * a name twice never overwrites the first file. A wrong code, an altered byte or a truncated
 * package must be refused and leave nothing behind, and names that are not portable must be
 * refused at sealing.
 */
using System.IO;
using Bellalia;
using Xunit;

namespace Bellalia.Tests;

public sealed class PackageTests : IDisposable
{
    /// <summary>
    /// The Guid keeps parallel or leftover folders apart; Dispose deletes the folder with all its
    /// contents.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "bellalia-tests-" + Guid.NewGuid().ToString("N"));

    public PackageTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, true);

    private string Source(string name, int size)
    {
        string path = Path.Combine(folder, name);
        byte[] bytes = new byte[size];
        // Seeding Random with the size makes a file's contents the same on every run for a given
        // size.
        new Random(size).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task SealedPackageOpensToSameBytesAndName()
    {
        string path = Source("report.pdf", 1024 * 1024 + 17);
        // A cable code is built by hand from the "OW1C." prefix and a new secret.
        PairingCode code = PairingCode.Parse("OW1C." + PairingCode.NewSecret());
        TransferFile package = await TransferPackage.Seal(TransferFile.FromPath(path), Path.Combine(folder, "out"), code, CancellationToken.None);
        // PackagedSize must predict the sealed file's exact length from the plain size of
        // 1,048,593 bytes.
        Assert.Equal(TransferPackage.PackagedSize(1024 * 1024 + 17), new FileInfo(package.Path).Length);

        List<long> reported = [];
        // The progress callback gets the bytes restored so far; the last report must equal the
        // whole plain size.
        TransferFile restored = await TransferPackage.Open(package, Path.Combine(folder, "in"), code, CancellationToken.None, (bytes, _) => reported.Add(bytes));
        Assert.Equal("report.pdf", restored.Name);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(restored.Path));
        Assert.Equal(1024 * 1024 + 17, reported.Last());

        // A second restore of the same name never overwrites the first.
        TransferFile again = await TransferPackage.Open(package, Path.Combine(folder, "in"), code, CancellationToken.None, (_, _) => { });
        Assert.Equal("report (2).pdf", again.Name);
        Assert.True(File.Exists(restored.Path));
    }

    [Fact]
    public async Task AlteredTruncatedOrForeignPackagesAreRefusedAndLeaveNothing()
    {
        PairingCode code = new(PairingCode.NewSecret());
        TransferFile package = await TransferPackage.Seal(TransferFile.FromPath(Source("a.txt", 3000)), folder, code, CancellationToken.None);
        string inbox = Path.Combine(folder, "in");

        // A package opened with a different secret must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            TransferPackage.Open(package, inbox, new PairingCode(PairingCode.NewSecret()), CancellationToken.None, (_, _) => { }));

        byte[] bytes = File.ReadAllBytes(package.Path);
        // Flips the lowest bit of the middle byte.
        bytes[bytes.Length / 2] ^= 1;
        string altered = Path.Combine(folder, "altered.bellalia");
        File.WriteAllBytes(altered, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            TransferPackage.Open(TransferFile.FromPath(altered), inbox, code, CancellationToken.None, (_, _) => { }));

        string truncated = Path.Combine(folder, "truncated.bellalia");
        // Drops the package's last 24 bytes; bytes has the same length as the package because it
        // was read from it.
        File.WriteAllBytes(truncated, File.ReadAllBytes(package.Path).Take(bytes.Length - 24).ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            TransferPackage.Open(TransferFile.FromPath(truncated), inbox, code, CancellationToken.None, (_, _) => { }));

        // None of the refused opens may leave a file in the inbox, which may not even have been
        // created.
        Assert.Empty(Directory.Exists(inbox) ? Directory.GetFiles(inbox) : []);
    }

    [Fact]
    public async Task SealRefusesNamesThatAreNotPortable()
    {
        PairingCode code = new(PairingCode.NewSecret());
        // Covers a reserved device name, a trailing dot and a colon.
        foreach (string name in new[] { "con.txt", "trailing.", "a:b" })
        {
            // The file on disk swaps ':' for '_' because Windows forbids a colon in a file name.
            // TransferFile gets the original name separately, so Seal has to refuse the name
            // itself.
            string path = Path.Combine(folder, name.Replace(':', '_'));
            File.WriteAllText(path, "x");
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                TransferPackage.Seal(new TransferFile(name, path), folder, code, CancellationToken.None));
        }
    }
}
