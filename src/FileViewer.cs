/*
 * Describes, previews and opens files picked for transfer. TypeName, Thumbnail and Open all key
 * off the lower-cased extension from Extension, and Thumbnail and Open also gate on Supported, so
 * the set of previewable types is defined once. Thumbnail turns any expected I/O or decode failure
 * into a null result instead of an exception.
 */
using System.Diagnostics;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Bellalia;

internal static partial class FileViewer
{
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes.
    /// </summary>
    private const long ThumbnailSizeLimit = 64L * 1024 * 1024;

    /// <summary>
    /// Unlisted extensions fall back to their upper-cased text, so ".docx" gives "DOCX file", while
    /// a name with no extension gives "File".
    /// </summary>
    public static string TypeName(TransferFile file) => Extension(file) switch
    {
        ".pdf" => "PDF document",
        ".png" => "PNG image",
        ".jpg" or ".jpeg" => "JPEG image",
        ".gif" => "GIF image",
        ".bmp" => "Bitmap image",
        ".tif" or ".tiff" => "TIFF image",
        ".bellalia" => "Encrypted package",
        { Length: > 1 } value => value[1..].ToUpperInvariant() + " file",
        _ => "File"
    };

    public static string SizeName(TransferFile file)
    {
        FileInfo info = new(file.Path);

        // Uses decimal units, so 1,536 bytes shows as "1.5 KB" and 2,500,000,000 bytes as "2.5
        // GB".
        return !info.Exists ? "Unavailable" :
            info.Length < 1_000 ? $"{info.Length} bytes" :
            info.Length < 1_000_000 ? $"{info.Length / 1_000.0:0.#} KB" :
            info.Length < 1_000_000_000 ? $"{info.Length / 1_000_000.0:0.#} MB" :
            $"{info.Length / 1_000_000_000.0:0.##} GB";
    }

    public static async Task<Image?> Thumbnail(TransferFile file)
    {
        try
        {
            // Never decode large files merely to render a thumbnail.
            if (TransferPackage.CheckSource(file.Path).Length > ThumbnailSizeLimit || !Supported(file)) return null;

            if (Extension(file) == ".pdf")
            {
                StorageFile pdf = await StorageFile.GetFileFromPathAsync(file.Path);
                PdfDocument document = await PdfDocument.LoadFromFileAsync(pdf);
                if (document.PageCount == 0) return null;
                using PdfPage page = document.GetPage(0);
                using InMemoryRandomAccessStream output = new();
                PdfPageRenderOptions options = new();
                // Only the longer side is set to 320 pixels, so a landscape page is bounded by
                // width and a portrait or square page by height.
                if (page.Size.Width > page.Size.Height) options.DestinationWidth = 320U;
                else options.DestinationHeight = 320U;
                await page.RenderToStreamAsync(output, options);
                // Rendering leaves the stream position at its end; rewinding lets Image.FromStream
                // read the PNG-less raw output from the start.
                output.Seek(0);

                using Stream stream = output.AsStreamForRead();
                using Image image = Image.FromStream(stream);
                // Copying into a new Bitmap detaches the result from the stream and image, which
                // are disposed when this block exits.
                return new Bitmap(image);
            }

            // Raster decoding runs on a pool thread. The pixel test casts to long so that a size
            // like 70,000 × 70,000 cannot overflow int, and exactly 8,000 × 8,000 still passes.
            return await Task.Run(() =>
            {
                using FileStream source = TransferPackage.OpenRead(file.Path);
                using Image image = Image.FromStream(source, false, true);
                // Avoid an outsized decode buffer from a malformed but still legal image size.
                if ((long)image.Width * image.Height > 64_000_000L) return null;
                // The scale shrinks the longer side to 320 and never enlarges: 4,000 × 3,000 gives
                // 0.08 and 320 × 240, while 100 × 50 stays at scale 1.
                double scale = Math.Min(1.0, 320.0 / Math.Max(image.Width, image.Height));

                // The Math.Max floors stop a very thin image from collapsing to zero pixels, as in
                // 10,000 × 20, which would otherwise round to 320 × 0.
                return new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            });
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException or
            System.Runtime.InteropServices.COMException or InvalidDataException
        )
        {
            // Only the listed exception types become null; anything else, including cancellation,
            // still reaches the caller.
            return null;
        }
    }

    public static void Open(TransferFile file)
    {
        // Unsupported types are refused here even though the shell could open them.
        if (!Supported(file)) throw new InvalidOperationException("Open from Bellalia supports images and PDFs. You can still save this file.");

        ProcessStartInfo start = new(file.Path) { UseShellExecute = true };
        using Process? _ = Process.Start(start);
    }

    /// <summary>The images and PDFs that TypeName names; only these are previewed or opened.</summary>
    public static bool Supported(TransferFile file) =>
        Extension(file) is ".pdf" or ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tif" or ".tiff";

    /// <summary>
    /// Taken from Name rather than Path and lower-cased, so ".PDF" and ".pdf" match alike.
    /// </summary>
    private static string Extension(TransferFile file) => Path.GetExtension(file.Name).ToLowerInvariant();
}
