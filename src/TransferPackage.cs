/*
 * Encrypts one file into a package under a key derived from the pairing secret, and restores it on
 * the other side. A package is a header of signature and random salt followed by AES-GCM records
 * in a fixed order: metadata with size and name, the data in chunks of up to 1 MiB, and a trailer
 * repeating the size. Seal and Open each build a Records whose counter makes them write and read
 * records in that same order, and both stream through a .partial file that is moved into place
 * only after every check passes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Bellalia;

internal static class TransferPackage
{
    private const int ChunkSize = 1024 * 1024;
    private const int TagSize = 16;
    /// <summary>
    /// Metadata is a size, a name length and a name area padded to 255 bytes, so its record has the
    /// same size whatever the name.
    /// </summary>
    private const int MetadataSize = 8 + 2 + 255;
    private const int HeaderSize = 8 + 32;
    /// <summary>
    /// The package starts with this signature; the rest of its HeaderSize bytes are a random salt.
    /// </summary>
    private static readonly byte[] Signature = "BELLALIA\u0001"u8.ToArray();
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly Regex ReservedName = new(
        @"\A(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[1-9¹²³]|LPT[1-9¹²³])\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Each record adds a 16-byte tag. For 2621440 bytes (2.5 MiB) there are 3 data records: 40 +
    /// 281 metadata + 2621440 + 48 + 24 trailer = 2621833 bytes; an empty file gives 345.
    /// </summary>
    public static long PackagedSize(long sourceSize)
    {
        long records = sourceSize / ChunkSize + (sourceSize % ChunkSize == 0 ? 0 : 1);
        return checked(HeaderSize + MetadataSize + TagSize + sourceSize + records * TagSize + 8 + TagSize);
    }

    public static async Task<TransferFile> Seal(
        TransferFile file,
        string directory,
        PairingCode pair,
        CancellationToken cancellation,
        Action<long>? progress = null)
    {
        // The name is checked before anything is opened, so an unsupported name fails with no file
        // created.
        byte[] name = EncodeName(file.Name);
        FileInfo source = CheckSource(file.Path);
        long size = source.Length;
        // Size and write time are captured now and compared again after the copy to catch edits
        // made during sealing.
        DateTime modificationTime = source.LastWriteTimeUtc;
        byte[] header = new byte[HeaderSize];
        Signature.CopyTo(header, 0);
        RandomNumberGenerator.Fill(header.AsSpan(Signature.Length));
        using Records records = new(pair, header);

        string package = "Bellalia-" + Guid.NewGuid().ToString("N") + ".bellalia";
        Directory.CreateDirectory(directory);
        string destination = Path.Combine(directory, package);
        // Output gets its final name only when complete; CreateFile fails rather than overwrite an
        // existing file.
        string partial = destination + ".partial";
        try
        {
            await using (FileStream input = OpenRead(file.Path))
            await using (FileStream output = CreateFile(partial))
            {
                await output.WriteAsync(header, cancellation).ConfigureAwait(false);
                byte[] metadata = new byte[MetadataSize];
                BinaryPrimitives.WriteInt64BigEndian(metadata, size);
                BinaryPrimitives.WriteUInt16BigEndian(metadata.AsSpan(8), (ushort)name.Length);
                name.CopyTo(metadata, 10);
                await records.Write(output, 0, metadata, cancellation).ConfigureAwait(false);

                byte[] buffer = new byte[ChunkSize];
                long remaining = size;
                while (remaining > 0)
                {
                    int count = (int)Math.Min(remaining, ChunkSize);
                    // ReadExactlyAsync throws EndOfStreamException if the file shrank below the
                    // captured size.
                    await input.ReadExactlyAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
                    await records.Write(output, 1, buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
                    remaining -= count;
                    // Progress is cumulative bytes, e.g. 1048576, 2097152 and 2621440 for a 2.5
                    // MiB file.
                    progress?.Invoke(size - remaining);
                }
                FileInfo current = CheckSource(file.Path);
                // A byte left to read means the file grew; length and write time catch other
                // changes.
                if (input.ReadByte() != -1 || current.Length != size ||
                    current.LastWriteTimeUtc != modificationTime)
                {
                    throw new IOException("The file changed while Bellalia was preparing it. Select it again.");
                }
                byte[] sourceSizeBytes = new byte[8];
                BinaryPrimitives.WriteInt64BigEndian(sourceSizeBytes, size);
                await records.Write(output, 2, sourceSizeBytes, cancellation).ConfigureAwait(false);
            }
            // Checked after the output is closed, so a late cancellation still prevents the move.
            cancellation.ThrowIfCancellationRequested();
            File.Move(partial, destination);
            return new TransferFile(package, destination);
        }
        finally
        {
            // After a successful move the partial path is gone and this does nothing; after a
            // failure it removes the incomplete package.
            DeleteFile(partial);
        }
    }

    /// <summary>
    /// Reads back exactly what Seal writes and restores the file into destination under its stored
    /// name, numbering it when that name is taken. A package that was truncated, altered or sealed
    /// under another code throws InvalidPackage, and no partial output is left behind.
    /// </summary>
    public static async Task<TransferFile> Open(
        TransferFile package,
        string destination,
        PairingCode pair,
        CancellationToken cancellation,
        Action<long, string?> progress)
    {
        CheckSource(package.Path);
        string? partial = null;
        try
        {
            await using FileStream input = OpenRead(package.Path);
            byte[] header = new byte[HeaderSize];
            await input.ReadExactlyAsync(header, cancellation).ConfigureAwait(false);
            if (!header.AsSpan(0, Signature.Length).SequenceEqual(Signature))
                throw InvalidPackage();
            using Records records = new(pair, header);
            // With a different pairing code the metadata tag fails to verify, and the
            // CryptographicException becomes InvalidPackage below.
            byte[] metadata = await records.Read(input, 0, MetadataSize, cancellation).ConfigureAwait(false);
            long size = BinaryPrimitives.ReadInt64BigEndian(metadata);
            int nameLength = BinaryPrimitives.ReadUInt16BigEndian(metadata.AsSpan(8));
            // The size must match the package length exactly, so extra or missing bytes are
            // rejected before any output file exists.
            if (size < 0 || size > input.Length || nameLength is < 1 or > 255 || PackagedSize(size) != input.Length)
                throw InvalidPackage();
            // Invalid UTF-8 throws DecoderFallbackException, an ArgumentException, which the outer
            // filter also turns into InvalidPackage.
            string name = StrictUtf8.GetString(metadata, 10, nameLength);
            // The stored name must pass the same rules as in Seal, which keeps separators and
            // device names out of the Path.Combine below.
            try { EncodeName(name); }
            catch (InvalidDataException error) { throw InvalidPackage(error); }

            Directory.CreateDirectory(destination);
            partial = Path.Combine(destination, "Bellalia-" + Guid.NewGuid().ToString("N") + ".partial");
            await using (FileStream output = CreateFile(partial))
            {
                long remaining = size;
                // Reporting 0 first passes the name on even for an empty file, whose loop never
                // runs.
                progress(0, name);
                while (remaining > 0)
                {
                    int count = (int)Math.Min(remaining, ChunkSize);
                    byte[] chunk = await records.Read(input, 1, count, cancellation).ConfigureAwait(false);
                    await output.WriteAsync(chunk, cancellation).ConfigureAwait(false);
                    remaining -= count;
                    progress(size - remaining, name);
                }
                byte[] trailer = await records.Read(input, 2, 8, cancellation).ConfigureAwait(false);
                // The trailer must repeat the size and be the last bytes of the file.
                if (BinaryPrimitives.ReadInt64BigEndian(trailer) != size || input.ReadByte() != -1)
                    throw InvalidPackage();
            }
            cancellation.ThrowIfCancellationRequested();
            // Copies after the first get a number before the extension: report.pdf, then report
            // (2).pdf, report (3).pdf.
            for (int copy = 1; ; copy++)
            {
                string restored = Path.Combine(destination, copy == 1
                    ? name
                    : $"{Path.GetFileNameWithoutExtension(name)} ({copy}){Path.GetExtension(name)}");
                try
                {
                    // File.Move refuses to overwrite; a clash with an existing file tries the next
                    // number, and any other IOException propagates.
                    File.Move(partial, restored);
                    return TransferFile.FromPath(restored);
                }
                catch (IOException) when (File.Exists(restored)) { }
            }
        }
        catch (Exception error) when (error is CryptographicException or EndOfStreamException or ArgumentException)
        {
            // Tag failures, truncated reads and decoding errors all surface as one InvalidPackage;
            // InvalidDataException thrown inside passes through unchanged.
            throw InvalidPackage(error);
        }
        finally
        {
            if (partial is not null) DeleteFile(partial);
        }
    }

    public static FileInfo CheckSource(string path)
    {
        FileInfo source = new(path);
        // Directories and reparse points such as symbolic links are refused, so only a regular
        // file at the path itself is read.
        if (!source.Exists ||
            (source.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new IOException("Choose a file that Bellalia can read.");
        }
        return source;
    }

    /// <summary>
    /// FileShare.Read lets other processes read the file but not open it for writing while this
    /// stream is open.
    /// </summary>
    public static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);

    public static FileStream CreateFile(string path) =>
        new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);

    public static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    public static void DeleteDirectory(string path)
    {
        try { Directory.Delete(path, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static byte[] EncodeName(string name)
    {
        byte[] bytes = StrictUtf8.GetBytes(name);
        // The part before the first dot, trailing spaces removed, is tested, so 'con .txt' tests
        // 'con' and is rejected.
        string deviceName = name.Split('.', 2)[0].TrimEnd();
        // Names must be 1 to 255 UTF-8 bytes to fit the metadata; StrictUtf8 already throws on
        // unpaired surrogates.
        if (bytes.Length is < 1 or > 255 ||
            name.EndsWith('.') || name.EndsWith(' ') ||
            name.Any(character => character < '\x20' || "<>:\\\"/|?*".Contains(character)) ||
            ReservedName.IsMatch(deviceName))
        {
            throw new InvalidDataException("Rename this file first. Its name isn’t supported on every device.");
        }
        return bytes;
    }

    private static InvalidDataException InvalidPackage(Exception? inner = null) =>
        new("The package was altered or created for a different pairing code.", inner);

    /// <summary>
    /// Encrypts and decrypts one package's records; the same instance must handle every record in
    /// order, because its counter feeds each nonce and the associated data.
    /// </summary>
    private sealed class Records : IDisposable
    {
        private readonly AesGcm cipher;
        private readonly byte[] header;
        private long position;

        public Records(PairingCode pair, byte[] header)
        {
            this.header = header;
            byte[] secret = PairingCode.Decode(pair.Secret);
            byte[]? key = null;
            try
            {
                // The key mixes the pairing secret with the header's random salt, so every
                // package, even under the same code, gets its own key.
                key = HKDF.DeriveKey(
                    HashAlgorithmName.SHA256,
                    secret,
                    32,
                    header[Signature.Length..],
                    "Bellalia transfer package v1"u8.ToArray());
                cipher = new AesGcm(key, TagSize);
            }
            finally
            {
                // Secret and key are zeroed once the cipher is built, including when building it
                // fails.
                CryptographicOperations.ZeroMemory(secret);
                if (key is not null) CryptographicOperations.ZeroMemory(key);
            }
        }

        public async Task Write(
            Stream target,
            byte kind,
            ReadOnlyMemory<byte> plaintext,
            CancellationToken cancellation)
        {
            // Each record is ciphertext followed by its 16-byte tag, matching the per-record
            // overhead in PackagedSize.
            byte[] output = new byte[plaintext.Length + TagSize];
            (byte[] nonce, byte[] authenticated) = Next(kind, plaintext.Length);
            cipher.Encrypt(nonce, plaintext.Span, output.AsSpan(0, plaintext.Length),
                output.AsSpan(plaintext.Length), authenticated);
            await target.WriteAsync(output, cancellation).ConfigureAwait(false);
        }

        public async Task<byte[]> Read(Stream source, byte kind, int length, CancellationToken cancellation)
        {
            byte[] encrypted = new byte[length + TagSize];
            await source.ReadExactlyAsync(encrypted, cancellation).ConfigureAwait(false);
            byte[] plaintext = new byte[length];
            (byte[] nonce, byte[] authenticated) = Next(kind, length);
            // Decrypt throws AuthenticationTagMismatchException, a CryptographicException, when
            // any record byte, its position, kind or length differs from what was written.
            cipher.Decrypt(nonce, encrypted.AsSpan(0, length), encrypted.AsSpan(length),
                plaintext, authenticated);
            return plaintext;
        }

        private (byte[] Nonce, byte[] Authenticated) Next(byte kind, int length)
        {
            // Metadata gets 0, data chunks 1 to n and the trailer n + 1, so no nonce repeats under
            // one key.
            long value = position++;
            byte[] nonce = new byte[12];
            BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), value);
            byte[] authenticated = new byte[53];
            header.CopyTo(authenticated, 0);
            // Associated data is the 40-byte header, counter, kind and length, 53 bytes in all; a
            // 1 MiB first chunk binds counter 1, kind 1 and 1048576, so reordered, swapped or
            // resized records fail.
            BinaryPrimitives.WriteInt64BigEndian(authenticated.AsSpan(40), value);
            authenticated[48] = kind;
            BinaryPrimitives.WriteInt32BigEndian(authenticated.AsSpan(49), length);
            return (nonce, authenticated);
        }

        public void Dispose() => cipher.Dispose();
    }
}
