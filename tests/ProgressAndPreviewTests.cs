/*
 * Checks that TransferProgress turns per-phase byte counts into snapshots that stay below 100
 * percent until a file is completed. It also checks that FileViewer previews only files it can
 * decode, while still naming a type for content it can't decode.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Bellalia;
using Xunit;

namespace Bellalia.Tests;

public sealed class ProgressAndPreviewTests
{
    /// <summary>
    /// Records every snapshot so the test can read the latest one with [^1] and count how many
    /// reports were made.
    /// </summary>
    private sealed class Latest : IProgress<TransferProgressSnapshot>
    {
        public List<TransferProgressSnapshot> Reports { get; } = [];
        public void Report(TransferProgressSnapshot value) => Reports.Add(value);
    }

    [Fact]
    public void ProgressFollowsThePlanAndNeverShowsDoneEarly()
    {
        Latest reports = new();
        TransferProgress work = new([
            new TransferProgressPlan("a.png", TransferProgressPhase.Encrypting, 100, TransferProgressPhase.Uploading, 200),
        ], reports);
        work.Begin();
        // 500 is more than the 100 planned for encrypting, so the count is held at 100, and 100 of
        // the 300 planned bytes gives 33 percent.
        work.Update(0, TransferProgressPhase.Encrypting, 500);
        Assert.Equal(100, reports.Reports[^1].ProcessedBytes);
        Assert.Equal(33, reports.Reports[^1].Percent);
        work.Update(0, TransferProgressPhase.Uploading, 200);
        // Every byte counted is still not complete until Complete says so.
        Assert.Equal(99, reports.Reports[^1].Percent);
        int count = reports.Reports.Count;
        // Repeating an update that changes nothing must not produce another report.
        work.Update(0, TransferProgressPhase.Uploading, 200);
        Assert.Equal(count, reports.Reports.Count);
        // Verifying is not a phase in this file's plan, so the update is refused.
        Assert.Throws<InvalidOperationException>(() => work.Update(0, TransferProgressPhase.Verifying, 1));
        work.Complete(0);
        Assert.Equal(100, reports.Reports[^1].Percent);
        // A snapshot with no files reports 0 percent.
        Assert.Equal(0, new TransferProgressSnapshot([], null).Percent);
    }

    [Fact]
    public async Task ThumbnailsOnlyForReadableImagesAndPdfs()
    {
        string folder = Path.Combine(Path.GetTempPath(), "bellalia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string png = Path.Combine(folder, "wide.png");
            using (Bitmap image = new(1000, 500)) image.Save(png, ImageFormat.Png);
            using Image? thumbnail = await FileViewer.Thumbnail(TransferFile.FromPath(png));
            // A 1000×500 image is scaled to 320 wide and keeps its 2:1 shape, which gives 160
            // high.
            Assert.Equal(new Size(320, 160), thumbnail!.Size);

            string text = Path.Combine(folder, "notes.txt");
            File.WriteAllText(text, "hello");
            Assert.Null(await FileViewer.Thumbnail(TransferFile.FromPath(text)));
            Assert.Throws<InvalidOperationException>(() => FileViewer.Open(TransferFile.FromPath(text)));

            string broken = Path.Combine(folder, "broken.png");
            File.WriteAllText(broken, "not an image");
            Assert.Null(await FileViewer.Thumbnail(TransferFile.FromPath(broken)));
            Assert.Equal("PNG image", FileViewer.TypeName(TransferFile.FromPath(broken)));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
