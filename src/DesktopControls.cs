using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace Bellalia;

/// <summary>The colours of the desktop window.</summary>
internal static class DesktopPalette
{
    public static readonly Color Paper = Color.FromArgb(246, 247, 251);
    public static readonly Color SidebarPaper = Color.FromArgb(239, 241, 247);
    public static readonly Color CardPaper = Color.White;
    public static readonly Color GuidancePaper = Color.FromArgb(238, 242, 255);
    public static readonly Color Wash = Color.FromArgb(231, 236, 255);
    public static readonly Color Ink = Color.FromArgb(22, 25, 34);
    public static readonly Color Muted = Color.FromArgb(96, 103, 118);
    public static readonly Color Line = Color.FromArgb(222, 226, 235);
    public static readonly Color Blue = Color.FromArgb(24, 58, 235);
    public static readonly Color Success = Color.FromArgb(21, 145, 86);
}

/// <summary>A stack of rows drawn as a rounded card, with the parent's colour in its corners.</summary>
internal sealed class RoundStack : TableLayoutPanel
{
    private readonly int radius;
    private readonly Color edge;

    public RoundStack(int radius, Color fill, Color edge)
    {
        this.radius = radius;
        this.edge = edge;
        BackColor = fill;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = Padding.Empty;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    public RoundStack SingleColumn()
    {
        ColumnCount = 1;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        return this;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        TransferWindow.PaintUnderlay(e.Graphics, this);
        if (Width < 2 || Height < 2) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = TransferWindow.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), radius);
        using var fill = new SolidBrush(BackColor);
        e.Graphics.FillPath(fill, path);
        if (edge.A == 0) return;
        using var pen = new Pen(edge);
        e.Graphics.DrawPath(pen, path);
    }
}

/// <summary>A thin rounded progress bar.</summary>
internal sealed class DesktopProgressTrack : Control
{
    private readonly Color accent;
    private Color color;
    private int percent;

    public DesktopProgressTrack(string name, Color accent)
    {
        this.accent = color = accent;
        AccessibleName = name;
        AccessibleRole = AccessibleRole.ProgressBar;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
    }

    public void SetProgress(int value, Color? fill = null)
    {
        value = Math.Clamp(value, 0, 100);
        Color next = fill ?? accent;
        if (value == percent && next == color) return;
        (percent, color) = (value, next);
        AccessibleDescription = value + "%";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 2 || Height < 1) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var track = TransferWindow.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2);
        using var wash = new SolidBrush(DesktopPalette.Wash);
        e.Graphics.FillPath(wash, track);
        int filled = (Width - 1) * percent / 100;
        if (filled < 1) return;
        using var done = TransferWindow.Rounded(new Rectangle(0, 0, filled, Height - 1), Height / 2);
        using var brush = new SolidBrush(color);
        e.Graphics.FillPath(brush, done);
    }
}

/// <summary>A transfer shown in the window: its files, its outcome and its last progress.</summary>
internal sealed class ActiveTransfer(IReadOnlyList<TransferFile> files, bool automatic)
{
    private readonly Stopwatch clock = Stopwatch.StartNew();

    public IReadOnlyList<TransferFile> Files { get; } = files;
    /// <summary>Started by the app itself, such as restoring received packages; it has no cancel button.</summary>
    public bool Automatic { get; } = automatic;
    public bool Failed { get; set; }
    public TransferProgressSnapshot? Progress { get; set; }
    public TimeSpan Elapsed => clock.Elapsed;
}

/// <summary>Keeps only the latest progress report, which the window polls.</summary>
internal sealed class LatestProgress : IProgress<TransferProgressSnapshot>
{
    private TransferProgressSnapshot? value;

    public TransferProgressSnapshot? Value => Volatile.Read(ref value);

    public void Report(TransferProgressSnapshot snapshot) => Volatile.Write(ref value, snapshot);
}

/// <summary>
/// A PIN question for the window: with Pin set the host shows it for approval; without it the
/// client enters the PIN it sees, with Remaining attempts left.
/// </summary>
internal sealed record PinPrompt(string? Pin, int Remaining)
{
    public TaskCompletionSource<string?> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>Launch at sign-in, kept in the current user's Run key.</summary>
internal static class WindowsStartup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Bellalia";

    private static string Command => $"\"{Application.ExecutablePath}\" --background";

    public static bool IsEnabled()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(Name) is string command && command == Command;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(Name, Command);
        else key.DeleteValue(Name, false);
    }
}
