/*
 * Shows a file transfer's progress in a WinForms table. The top summary holds an overall
 * percentage, a bar, processed and remaining bytes, average speed, a time estimate and the active
 * file. Below it is a scrolling list with one row per file. The constructor builds this layout and
 * creates one row for each known source up front. Callers then pass snapshots to ShowProgress
 * again and again; it rewrites every text and adds a row when a snapshot names the next unused
 * index. ShowIncomingPackage wraps a raw received-byte count as a one-file snapshot and sends it
 * through the same path.
 */
using System.Diagnostics;

namespace Bellalia;

/// <summary>Progress presentation shared by both ends.</summary>
internal sealed class TransferProgressPanel : TableLayoutPanel
{
    private readonly Label overall;
    private readonly Label detail;
    private readonly Label estimate;
    private readonly Label active;
    private readonly DesktopProgressTrack overallBar;
    private readonly Label processed;
    private readonly Label remainingSize;
    private readonly Label speed;
    /// <summary>
    /// This is the only font the panel creates itself; emphasized and small come from the caller,
    /// so Dispose releases only this one.
    /// </summary>
    private readonly Font percentFont = new("Segoe UI", 25.5F, FontStyle.Bold);
    private readonly TableLayoutPanel files;
    private readonly List<FileMeter> meters = [];
    private readonly Font emphasized;
    private readonly Font small;
    private readonly string completedLabel;
    private readonly Color accent;
    /// <summary>
    /// Holds the last snapshot drawn; ShowProgress compares references against it to skip redundant
    /// redraws.
    /// </summary>
    private TransferProgressSnapshot? shown;
    private readonly IReadOnlyList<TransferFile> sources;
    private readonly Func<TransferFile, Control> fileRow;
    private readonly Func<Label, Control> placeholderRow;

    /// <summary>
    /// The completedLabel text also picks the list heading: exactly "Complete" gives "File
    /// progress", and any other value gives "Packages".
    /// </summary>
    public TransferProgressPanel(string title, string completedLabel, Font emphasized, Font small, IReadOnlyList<TransferFile> sources, Func<TransferFile, Control> fileRow, Func<Label, Control> placeholderRow, Control actions, Color accent)
    {
        (this.emphasized, this.small, this.completedLabel, this.accent) = (emphasized, small, completedLabel, accent);
        this.sources = sources;
        this.fileRow = fileRow;
        this.placeholderRow = placeholderRow;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        ColumnCount = 1;
        ColumnStyles.Add(new(SizeType.Percent, 100F));

        TableLayoutPanel summary = Stack(new(16, 12, 16, 10));
        summary.BackColor = SurfaceColor;
        summary.Margin = new(0, 0, 0, 12);
        Append(summary, MakeLabel(title, emphasized));
        overall = MakeLabel("0%", percentFont);
        estimate = MakeLabel("", small);
        estimate.Visible = false;
        Append(summary, Across(overall, estimate));
        overallBar = new("Overall progress", accent) { Height = 7, Margin = new(0, 3, 0, 8) };
        Append(summary, overallBar);
        TableLayoutPanel metrics = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new(0, 0, 0, 7), RowCount = 1, ColumnCount = 3 };
        // Gives three equal columns of about 33.3% each, so the metrics share the width evenly.
        for (int column = 0; column < 3; column++) metrics.ColumnStyles.Add(new(SizeType.Percent, 100F / 3));
        processed = Metric(0, "Processed");
        remainingSize = Metric(1, "Remaining");
        speed = Metric(2, "Average speed");
        Append(summary, metrics);
        detail = MakeLabel(sources.Count == 0 ? "" : $"0 of {sources.Count} files finished", small);
        detail.Margin = new(0, 1, 0, 4);
        Append(summary, detail);
        active = MakeLabel("", small);
        active.AutoSize = false;
        active.AutoEllipsis = true;
        // A fixed height with AutoEllipsis cuts long file names short instead of wrapping them;
        // the height is a measured sample line plus 3 px.
        active.Height = TextRenderer.MeasureText("Current file", small).Height + 3;
        active.Visible = false;
        Append(summary, active);
        Append(summary, actions);
        Append(this, summary);
        Append(this, MakeLabel(completedLabel == "Complete" ? "File progress" : "Packages", emphasized));

        Panel scroll = new() { AutoScroll = true, Margin = Padding.Empty, Dock = DockStyle.Fill };
        files = Stack(Padding.Empty);
        files.Dock = DockStyle.Top;
        scroll.Controls.Add(files);
        // The Percent row takes the remaining height, while the top-docked, auto-sized files stack
        // grows until AutoScroll shows a scrollbar.
        Append(this, scroll, SizeType.Percent);
        // Rows exist from the start so a fast transfer can never show a blank list.
        for (int index = 0; index < sources.Count; index++) CreateFileMeter(index, sources[index]);

        // Places a big value over a small caption in one metrics column and returns the value
        // label, the only part ShowProgress updates.
        Label Metric(int column, string title)
        {
            TableLayoutPanel panel = Stack(Padding.Empty);
            Label value = MakeLabel("—", emphasized);
            Append(panel, value);
            Append(panel, MakeLabel(title, small));
            panel.Dock = DockStyle.Fill;
            metrics.Controls.Add(panel, column, 0);
            return value;
        }
    }

    public void ShowIncomingPackage(LanIncomingProgress incoming)
    {
        // A package counts as complete only when received equals total, so a zero-byte total is
        // complete at once.
        TransferProgressPhase phase = incoming.ReceivedBytes == incoming.TotalBytes
            ? TransferProgressPhase.Complete
            : TransferProgressPhase.Downloading;
        TransferProgressFile file = new(
            0,
            "Encrypted package",
            phase,
            incoming.ReceivedBytes,
            incoming.TotalBytes,
            incoming.ReceivedBytes,
            incoming.TotalBytes,
            null);
        // Elapsed time is taken from the Stopwatch timestamp in incoming.Started. wirePackage
        // switches the detail, active and phase texts to receiving wording.
        ShowProgress(
            new(
                [file],
                0),
            Stopwatch.GetElapsedTime(incoming.Started),
            running: true,
            wirePackage: true);
    }

    public void ShowProgress(TransferProgressSnapshot snapshot, TimeSpan elapsed, bool running, bool wirePackage = false)
    {
        // The check is by reference, so callers must pass a new snapshot object to see any change;
        // a new elapsed value alone does not redraw.
        if (ReferenceEquals(shown, snapshot)) return;
        shown = snapshot;
        SuspendLayout();
        files.SuspendLayout();

        overall.Text = $"{snapshot.Percent}%";
        overallBar.SetProgress(snapshot.Percent);
        string completed = $"{snapshot.CompletedFiles} of {snapshot.Files.Count} files finished";
        // Example: 3 of 5 files with 2,500,000 of 10,000,000 bytes gives "3 of 5 files finished ·
        // 2.5 of 10 MB processed".
        detail.Text = wirePackage
            ? ByteCount(snapshot.ProcessedBytes, snapshot.TotalBytes) + " received"
            : snapshot.Files.Count == 0 ? ""
            : snapshot.TotalBytes == 0 ? completed
            : completed + " · " + ByteCount(snapshot.ProcessedBytes, snapshot.TotalBytes) + " processed";
        // Clamped so that processed bytes above the total show 0 remaining, not a negative size.
        long remainingBytes = Math.Max(0, snapshot.TotalBytes - snapshot.ProcessedBytes);
        processed.Text = SizeText(snapshot.ProcessedBytes);
        remainingSize.Text = SizeText(remainingBytes);
        // This is an average over the whole elapsed time, not a current rate; 5,000,000 bytes in 2
        // s shows "5 MB/s" halved, i.e. "2.5 MB/s".
        speed.Text = running && elapsed.TotalSeconds >= 1 && snapshot.ProcessedBytes > 0
            ? SizeText((long)(snapshot.ProcessedBytes / elapsed.TotalSeconds)) + "/s"
            : "—";
        // The estimate shows only while running with bytes left; otherwise it is hidden and keeps
        // its old text.
        estimate.Visible = running && remainingBytes > 0;
        if (estimate.Visible) estimate.Text = RemainingEstimate(remainingBytes, snapshot.ProcessedBytes, elapsed);
        active.Visible = snapshot.ActiveIndex is not null;
        if (snapshot.ActiveIndex is int current)
        {
            TransferProgressFile file = snapshot.Files[current];
            active.Text = wirePackage
                ? "The file will appear after verification."
                : $"{NameOf(file.Phase)} file {current + 1} of {snapshot.Files.Count} · {file.Name}";
        }
        foreach (TransferProgressFile file in snapshot.Files)
        {
            // Rows are added lazily only when the index equals the row count, so files must arrive
            // in rising index order with no gaps for the lookup below to find their row.
            if (file.Index == meters.Count) CreateFileMeter(file.Index);
            FileMeter meter = meters[file.Index];
            // A known source wins over the snapshot's RestoredFile, and the preview is rebuilt
            // only when the reference changes, not on every update.
            TransferFile? preview = file.Index < sources.Count ? sources[file.Index] : file.RestoredFile;
            if (preview != meter.Source) ChangePreview(meter, preview);
            // Only placeholder rows take the snapshot's name; rows with a real preview keep the
            // caller's row content.
            if (meter.PlaceholderTitle is { } title) title.Text = file.Name;
            meter.Percent.Text = $"{file.Percent}%";
            // Finished files draw in the success colour; every other phase draws in the accent
            // colour.
            meter.Line.SetProgress(file.Percent, file.Phase == TransferProgressPhase.Complete
                ? DesktopPalette.Success
                : accent);
            // A zero-byte file shows "Empty file" instead of a "0 of 0 B" count.
            meter.Phase.Text = file.Phase switch
            {
                TransferProgressPhase.Queued => "Queued",
                TransferProgressPhase.Complete => completedLabel,
                TransferProgressPhase.Discarded => "File wasn’t restored",
                TransferProgressPhase.Downloading when wirePackage =>
                    "Receiving · " + ByteCount(file.PhaseBytes, file.PhaseTotalBytes),
                _ => file.PhaseTotalBytes == 0
                    ? NameOf(file.Phase) + " · Empty file"
                    : NameOf(file.Phase) + " · " + ByteCount(file.PhaseBytes, file.PhaseTotalBytes)
            };
            meter.Line.AccessibleDescription = $"{file.Name} · {meter.Phase.Text} · {file.Percent}%";
        }
        files.ResumeLayout(true);
        ResumeLayout(true);
    }

    private static string RemainingEstimate(long remainingBytes, long processedBytes, TimeSpan elapsed)
    {
        // Below one second, or with nothing processed yet, there is no rate to project from.
        if (elapsed < TimeSpan.FromSeconds(1) || processedBytes <= 0) return "Estimating time";
        // The estimate extrapolates linearly. Example: 20 MB done in 10 s with 30 MB left gives 15
        // s, shown as "About 15 sec left"; 90 s rounds up to "About 2 min left".
        double seconds = remainingBytes * elapsed.TotalSeconds / processedBytes;
        return seconds switch
        {
            <= 5 => "A few seconds left",
            < 60 => $"About {Math.Ceiling(seconds):0} sec left",
            < 3600 => $"About {Math.Ceiling(seconds / 60):0} min left",
            _ => $"About {Math.Ceiling(seconds / 3600):0} hr left"
        };
    }

    /// <summary>
    /// Builds a row with a host for the preview, a thin bar and a phase/percent line. The meter is
    /// added to the list before the row, so meters[index] matches the row order as long as index
    /// equals the current count.
    /// </summary>
    private void CreateFileMeter(int index, TransferFile? source = null)
    {
        TableLayoutPanel row = Stack(new(12, 5, 12, 8));
        row.BackColor = SurfaceColor;
        row.Margin = new(0, 0, 0, 8);
        TableLayoutPanel host = Stack(Padding.Empty);
        Append(row, host);
        DesktopProgressTrack line = new($"File {index + 1} progress", accent)
        { Height = 4, Margin = new(0, 0, 0, 6) };
        Append(row, line);
        Label phase = MakeLabel("Queued", small);
        Label percent = MakeLabel("0%", small);
        Append(row, Across(phase, percent));
        FileMeter meter = new(index, host, phase, percent, line);
        ChangePreview(meter, source);
        meters.Add(meter);
        Append(files, row);
    }

    /// <summary>
    /// Disposes and removes the old preview before adding the new one. A null preview gives an
    /// "Incoming file n" placeholder, whose text ShowProgress later replaces with the snapshot's
    /// name.
    /// </summary>
    private void ChangePreview(FileMeter meter, TransferFile? preview)
    {
        meter.Preview?.Dispose();
        meter.Host.Controls.Clear();
        meter.Source = preview;
        meter.PlaceholderTitle = null;
        if (preview is null)
        {
            Label title = MakeLabel($"Incoming file {meter.Index + 1}", emphasized);
            title.AutoEllipsis = true;
            title.AutoSize = false;
            title.Height = TextRenderer.MeasureText("File", emphasized).Height + 3;
            meter.PlaceholderTitle = title;
            meter.Preview = placeholderRow(title);
        }
        else meter.Preview = fileRow(preview);
        meter.Preview.Margin = Padding.Empty;
        meter.Preview.Dock = DockStyle.Fill;
        meter.Host.Controls.Add(meter.Preview, 0, 0);
    }

    /// <summary>
    /// A one-column, auto-sizing table that Append fills top to bottom.
    /// </summary>
    private static TableLayoutPanel Stack(Padding padding)
    {
        TableLayoutPanel panel = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty, Padding = padding };
        panel.ColumnStyles.Add(new(SizeType.Percent, 100F));
        return panel;
    }

    private static void Append(TableLayoutPanel parent, Control child, SizeType size = SizeType.AutoSize)
    {
        // The post-increment yields the old RowCount, which is the index of the newly added row.
        int row = parent.RowCount++;
        parent.RowStyles.Add(new(size, size == SizeType.Percent ? 100 : 0));
        // Only auto-size rows are anchored to stretch across the width; the Percent row relies on
        // its child's Dock.
        if (size == SizeType.AutoSize) child.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        parent.Controls.Add(child, 0, row);
    }

    private static TableLayoutPanel Across(Control leading, Control trailing)
    {
        // The leading control fills the flexible column, and the trailing one sits right-aligned
        // in an auto-sized column.
        TableLayoutPanel row = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, Margin = Padding.Empty };
        row.ColumnStyles.Add(new(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new(SizeType.AutoSize));
        leading.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        trailing.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        row.Controls.Add(leading, 0, 0);
        row.Controls.Add(trailing, 1, 0);
        return row;
    }

    /// <summary>
    /// In high-contrast mode the system window colour replaces the palette colour.
    /// </summary>
    private static Color SurfaceColor => SystemInformation.HighContrast ? SystemColors.Window : DesktopPalette.CardPaper;

    private static Label MakeLabel(string text, Font font) => new()
    {
        Text = text,
        Font = font,
        AutoSize = true,
        ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : DesktopPalette.Ink,
        UseMnemonic = false,
        Margin = new(0, 0, 0, 2)
    };

    /// <summary>
    /// Uploading is shown as "Sending"; Queued, Complete, Discarded and any other phase map to
    /// "Working".
    /// </summary>
    private static string NameOf(TransferProgressPhase phase) => phase switch
    {
        TransferProgressPhase.Encrypting => "Encrypting",
        TransferProgressPhase.Uploading => "Sending",
        TransferProgressPhase.Downloading => "Downloading",
        TransferProgressPhase.Verifying => "Verifying",
        _ => "Working"
    };

    /// <summary>
    /// The unit comes from the total, so both numbers share it: 500,000 of 2,000,000 gives "0.5 of
    /// 2 MB".
    /// </summary>
    private static string ByteCount(long current, long total)
    {
        (double unit, string label) = ByteUnit(total);
        return $"{current / unit:0.##} of {total / unit:0.##} {label}";
    }

    private static string SizeText(long bytes)
    {
        (double unit, string label) = ByteUnit(bytes);
        return $"{bytes / unit:0.##} {label}";
    }

    /// <summary>
    /// Uses decimal units, so 1,500 bytes is "1.5 KB" and 999 bytes stays in bytes.
    /// </summary>
    private static (double Unit, string Label) ByteUnit(long bytes) => bytes switch
    {
        >= 1_000_000_000 => (1_000_000_000D, "GB"),
        >= 1_000_000 => (1_000_000D, "MB"),
        >= 1_000 => (1_000D, "KB"),
        _ => (1D, "B")
    };

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The base disposes child controls; the panel-owned font is released after them.
        if (disposing) percentFont.Dispose();
    }

    /// <summary>
    /// ChangePreview replaces Preview, Source and PlaceholderTitle; the other members stay fixed
    /// for the row's lifetime.
    /// </summary>
    private sealed class FileMeter(int index, TableLayoutPanel host, Label phase, Label percent, DesktopProgressTrack line)
    {
        public int Index { get; } = index;
        public TableLayoutPanel Host { get; } = host;
        public Label? PlaceholderTitle { get; set; }
        public Label Phase { get; } = phase;
        public Label Percent { get; } = percent;
        public DesktopProgressTrack Line { get; } = line;
        public Control? Preview { get; set; }
        public TransferFile? Source { get; set; }
    }
}
