// Stand-in for Windows.Data.Pdf and Windows.Storage, a Windows renderer that Mono lacks. It reads
// the page count and the first page's size from a PDF and renders a blank page of that shape, so
// FileViewer's thumbnail path runs. Only the members FileViewer calls.
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;

namespace Windows.Storage
{
    internal sealed class StorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile(path)) : throw new FileNotFoundException("The file was not found.", path);
    }
}

namespace Windows.Storage.Streams
{
    internal sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data { get; } = new();

        public void Seek(ulong position) => Data.Position = (long)position;

        public Stream AsStreamForRead() => Data;

        public void Dispose() => Data.Dispose();
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Storage;
    using Windows.Storage.Streams;

    internal sealed class PdfDocument
    {
        private static readonly Regex PageObject = new(@"/Type\s*/Page(?![a-zA-Z])", RegexOptions.CultureInvariant);
        private static readonly Regex MediaBox = new(
            @"/MediaBox\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s*\]", RegexOptions.CultureInvariant);
        private readonly SizeF firstPage;

        private PdfDocument(uint pageCount, SizeF firstPage) => (PageCount, this.firstPage) = (pageCount, firstPage);

        public uint PageCount { get; }

        public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(await Task.Run(() => File.ReadAllBytes(file.Path)).ConfigureAwait(false));
            if (!text.StartsWith("%PDF-", StringComparison.Ordinal))
                throw new InvalidDataException("The file is not a PDF document.");
            // Pages are counted by matching page objects in the raw bytes, so pages inside
            // compressed object streams are missed; Windows reads the document's page tree.
            MatchCollection pages = PageObject.Matches(text);
            // The first page's own box wins; otherwise the first box in the file, or US Letter.
            Match box = pages.Count > 0 ? MediaBox.Match(text, pages[0].Index) : Match.Empty;
            if (!box.Success) box = MediaBox.Match(text);
            SizeF size = box.Success
                ? new SizeF(Math.Abs(Number(box, 3) - Number(box, 1)), Math.Abs(Number(box, 4) - Number(box, 2)))
                : new SizeF(612, 792);
            return new PdfDocument((uint)pages.Count, size);
        }

        private static float Number(Match match, int group) =>
            float.Parse(match.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Every page here has the first page's size, unlike Windows, where each page reports its
        /// own.
        /// </summary>
        public PdfPage GetPage(uint index) =>
            index < PageCount ? new PdfPage(firstPage) : throw new ArgumentOutOfRangeException(nameof(index));
    }

    internal sealed class PdfPage(SizeF size) : IDisposable
    {
        public SizeF Size { get; } = size;

        /// <summary>Renders a blank white page of the page's shape as a PNG.</summary>
        public Task RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options)
        {
            // With both sizes set, this stub follows the width and keeps the shape, unlike
            // Windows, which renders to both sizes.
            double scale = options.DestinationWidth > 0 ? options.DestinationWidth / Size.Width
                : options.DestinationHeight > 0 ? options.DestinationHeight / Size.Height : 1;
            using Bitmap page = new(Math.Max(1, (int)Math.Round(Size.Width * scale)), Math.Max(1, (int)Math.Round(Size.Height * scale)));
            using (Graphics canvas = Graphics.FromImage(page)) canvas.Clear(Color.White);
            page.Save(output.Data, ImageFormat.Png);
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }

    internal sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }
}
