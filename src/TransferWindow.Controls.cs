/*
 * Custom owner-drawn controls nested in TransferWindow: a rounded button with a plain and a
 * two-line card layout, a single-symbol view, a decorative device diagram, a zoomed illustration
 * box and a six-cell PIN entry. All the drawing shares the form's Rounded and PaintSymbol helpers
 * and DesktopPalette colours, and scales fixed logical sizes with LogicalToDeviceUnits. The
 * button's mouse overrides keep hover and press flags that OnPaint reads to choose its fill.
 * PinCells keeps six one-character text boxes in step through their event handlers and reports
 * changes through ValueChanged and Enter through Submitted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bellalia;

internal sealed partial class TransferWindow : Form
{
    private sealed partial class SurfaceButton : Button
    {
        /// <summary>
        /// Used as the measuring limit so single-line text is measured at its natural width and
        /// never wrapped or clipped.
        /// </summary>
        private static readonly Size Unbounded = new(int.MaxValue, int.MaxValue);

        /// <summary>
        /// Uses a Graphics from the live handle once it exists and the plain measurement before
        /// that. With a Symbol, Padding of 8 on each side and 60x15 text at 100% scale, the result
        /// is 60+20+16+4 = 100 wide, clamped to MinimumSize.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size text;
            if (IsHandleCreated)
            {
                using var measuring = CreateGraphics();
                text = TextRenderer.MeasureText(measuring, Text, Font, Unbounded, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            else
            {
                text = TextRenderer.MeasureText(Text, Font, Unbounded, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            // The 20 reserved here matches the icon-plus-gap offset that OnPaint adds before the
            // text when a Symbol is set.
            var iconWidth = Symbol is null ? 0 : LogicalToDeviceUnits(20);
            return new Size(
                Math.Max(MinimumSize.Width, text.Width + iconWidth + Padding.Horizontal + LogicalToDeviceUnits(4)),
                Math.Max(MinimumSize.Height, text.Height + Padding.Vertical + LogicalToDeviceUnits(4)));
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            // Pressed is cleared as well, so leaving with the button held does not keep the
            // pressed look.
            pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button sets the pressed state; any other button clears it.
            pressed = e.Button == MouseButtons.Left;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            pressed = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var bounds = ClientRectangle;
            // Shrinking the rectangle by one keeps the outline's right and bottom strokes inside
            // the client area.
            if (bounds.Width < 2 || bounds.Height < 2)
            {
                return;
            }
            bounds.Width--;
            bounds.Height--;
            var graphics = e.Graphics;
            // Called before anything else so the rounded fill and outline are drawn on top of it.
            PaintUnderlay(graphics, this);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Rounded(bounds, LogicalToDeviceUnits(Radius));
            // Blue buttons go darker when pressed, slightly darker on hover, and pale blue when
            // disabled. Other backgrounds switch to Wash only while enabled and hovered.
            using var fill = new SolidBrush(BackColor == DesktopPalette.Blue
                ? Enabled ? pressed ? Color.FromArgb(18, 44, 182) : hovered ? Color.FromArgb(20, 51, 210) : DesktopPalette.Blue : Color.FromArgb(165, 178, 234)
                : Enabled && hovered ? DesktopPalette.Wash : BackColor);
            graphics.FillPath(fill, path);
            // A shown focus cue overrides the border; a zero BorderSize yields a transparent edge,
            // which the alpha check below skips.
            Color edge = Focused && ShowFocusCues ? DesktopPalette.Blue : FlatAppearance.BorderSize == 0 ? Color.Transparent : Edge;
            if (edge.A > 0)
            {
                using var pen = new Pen(edge);
                graphics.DrawPath(pen, path);
            }

            // Disabled buttons keep ForeColor on Blue or Wash backgrounds and use gray text on any
            // other.
            var textColor = Enabled || BackColor == DesktopPalette.Blue || BackColor == DesktopPalette.Wash
                ? ForeColor : SystemColors.GrayText;
            // Card layout: an icon tile, a title over a muted summary line, and a chevron at the
            // right edge. It requires Symbol to be set too, since Symbol is passed without a null
            // check.
            if (Summary is not null && SummaryFont is not null)
            {
                var spacing = LogicalToDeviceUnits(10);
                var iconSize = LogicalToDeviceUnits(36);
                // A 36-unit tile 10 units from the left, vertically centred. The symbol fills its
                // middle half, so at 100% scale it is 18 wide with a 9-unit inset.
                var icon = new Rectangle(spacing, (Height - iconSize) / 2, iconSize, iconSize);
                using var tile = Rounded(icon, LogicalToDeviceUnits(9));
                using var tileFill = new SolidBrush(DesktopPalette.Wash);
                graphics.FillPath(tileFill, tile);
                PaintSymbol(graphics, Symbol!, DesktopPalette.Blue, new Rectangle(icon.X + iconSize / 4, icon.Y + iconSize / 4, iconSize / 2, iconSize / 2));
                var left = icon.Right + LogicalToDeviceUnits(12);
                // The 24-unit right margin keeps the text clear of the 11-unit chevron drawn 10
                // units from the edge.
                var right = Width - LogicalToDeviceUnits(24);
                var firstHeight = LogicalToDeviceUnits(18);
                // The two 18-unit rows are centred as one block; a 56-pixel-high button gives
                // startY = (56 - 36) / 2 = 10.
                var startY = (Height - firstHeight * 2) / 2;
                TextRenderer.DrawText(graphics, Text, Font, new Rectangle(left, startY, Math.Max(0, right - left), firstHeight), textColor,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(graphics, Summary, SummaryFont, new Rectangle(left, startY + firstHeight, Math.Max(0, right - left), firstHeight),
                    DesktopPalette.Muted, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                var markerSize = LogicalToDeviceUnits(11);
                PaintSymbol(graphics, "chevron", DesktopPalette.Blue, new Rectangle(Width - spacing - markerSize, (Height - markerSize) / 2, markerSize, markerSize));
                return;
            }

            int contentLeft = Padding.Left;
            int contentWidth = Math.Max(0, Width - Padding.Horizontal);
            if (Symbol is not null)
            {
                var iconSize = LogicalToDeviceUnits(15);
                var gap = LogicalToDeviceUnits(20);
                var textWidth = TextRenderer.MeasureText(graphics, Text, Font, Unbounded, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                if (TextAlign == ContentAlignment.MiddleCenter)
                {
                    // Centres icon, gap and text as one group. With contentWidth 120 and text 60
                    // wide, the group starts 20 pixels in and the text then draws left-aligned
                    // after the gap.
                    contentLeft += Math.Max(0, (contentWidth - textWidth - gap) / 2);
                }
                PaintSymbol(graphics, Symbol, textColor, new Rectangle(contentLeft, (Height - iconSize) / 2, iconSize, iconSize));
                contentLeft += gap;
            }
            // Horizontal centring applies only without a symbol, because the symbol branch has
            // already positioned the text.
            var alignment = TextAlign == ContentAlignment.MiddleCenter && Symbol is null ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default;
            TextRenderer.DrawText(graphics, Text, Font, new Rectangle(contentLeft, 0, Math.Max(0, Width - contentLeft - Padding.Right), Height),
                textColor, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | alignment);
        }
    }

    /// <summary>
    /// A transparent control that draws one named symbol in a fixed colour, stretched to its client
    /// rectangle.
    /// </summary>
    private sealed class SymbolView : Control
    {
        private readonly string symbol;
        private readonly Color color;

        public SymbolView(string symbol, Color color)
        {
            this.symbol = symbol;
            this.color = color;
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            PaintSymbol(e.Graphics, symbol, color, ClientRectangle);
        }
    }

    private sealed partial class PlatformMesh : Control
    {
        /// <summary>
        /// Owned by the control and released in Dispose.
        /// </summary>
        private readonly Font captionFont = new("Segoe UI Semibold", 9);

        public PlatformMesh()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            DoubleBuffered = true;
            ResizeRedraw = true;
            // Set in raw pixels, while everything painted inside is scaled with
            // LogicalToDeviceUnits.
            Height = 164;
            Margin = Padding.Empty;
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "Mac, Windows, iPhone and Android connected with Bellalia.";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                captionFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Draws four device tiles around a central hub, placed by percentages of the current size.
        /// A 400x164 control puts the Mac tile centre at (96, 111). Each tuple holds the label, the
        /// symbol name, the centre, and the tile's logical width and height.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 2 || Height < 2)
            {
                return;
            }
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var center = new Point(Width / 2, Height / 2);
            var devices = new[]
            {
                ("Mac", "laptop", new Point(Width * 24 / 100, Height * 68 / 100), 97, 48),
                ("Windows", "display", new Point(Width * 76 / 100, Height * 68 / 100), 97, 48),
                ("iPhone", "phone", new Point(Width * 27 / 100, Height * 23 / 100), 54, 51),
                ("Android", "android", new Point(Width * 73 / 100, Height * 23 / 100), 54, 51)
            };
            // Three faint concentric rings around the hub, sized in logical units.
            using (var ring = new Pen(Color.FromArgb(26, DesktopPalette.Blue)))
            {
                foreach (var diameter in new[] { 59, 92, 132 })
                {
                    var logical = LogicalToDeviceUnits(diameter);
                    graphics.DrawEllipse(ring, Centered(center, logical, logical));
                }
            }
            using var line = new Pen(Color.FromArgb(75, DesktopPalette.Blue))
            {
                DashPattern = [3, 5]
            };
            // The dashed links are drawn before the tiles and the hub, so those cover the line
            // ends.
            foreach (var device in devices)
            {
                graphics.DrawLine(line, center, device.Item3);
            }

            using var border = new Pen(DesktopPalette.Line);
            foreach (var device in devices)
            {
                var width = LogicalToDeviceUnits(device.Item4);
                var height = LogicalToDeviceUnits(device.Item5);
                var bounds = Centered(device.Item3, width, height);
                using var tile = Rounded(bounds, LogicalToDeviceUnits(9));
                using var fill = new LinearGradientBrush(bounds, DesktopPalette.CardPaper, DesktopPalette.Wash, LinearGradientMode.ForwardDiagonal);
                graphics.FillPath(fill, tile);
                graphics.DrawPath(border, tile);
                var iconSize = LogicalToDeviceUnits(22);
                PaintSymbol(graphics, device.Item2, DesktopPalette.Blue, Centered(device.Item3, iconSize, iconSize));
                // The caption box extends 15 units past each side of the tile and sits 4 units
                // below it, so longer labels are not clipped.
                var labelBounds = new Rectangle(bounds.X - LogicalToDeviceUnits(15), bounds.Bottom + LogicalToDeviceUnits(4), bounds.Width + LogicalToDeviceUnits(30), LogicalToDeviceUnits(17));
                TextRenderer.DrawText(graphics, device.Item1, captionFont, labelBounds, DesktopPalette.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // The hub is drawn last so it sits above the rings and links.
            var hubSize = LogicalToDeviceUnits(40);
            using var hubTile = Rounded(Centered(center, hubSize, hubSize), LogicalToDeviceUnits(12));
            using var hubBrush = new SolidBrush(DesktopPalette.Blue);
            graphics.FillPath(hubBrush, hubTile);
            var symbolSize = LogicalToDeviceUnits(18);
            PaintSymbol(graphics, "sync", DesktopPalette.CardPaper, Centered(center, symbolSize, symbolSize));
        }

        /// <summary>
        /// Integer halving shifts odd sizes half a pixel toward the top left.
        /// </summary>
        private static Rectangle Centered(Point center, int width, int height) => new(center.X - width / 2, center.Y - height / 2, width, height);
    }

    private sealed partial class DeviceArt : PictureBox
    {
        public DeviceArt(Image artwork)
        {
            BackColor = Color.Transparent;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            Image = artwork;
            // Zoom scales the image to fit while keeping its aspect ratio.
            SizeMode = PictureBoxSizeMode.Zoom;
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "Illustration of nearby device discovery.";
        }

        /// <summary>
        /// Width 0 leaves the width to docking; only the 170-unit height is requested.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) => new(0, LogicalToDeviceUnits(170));
    }

    private sealed class PinCells : FlowLayoutPanel
    {
        private readonly TextBox[] cells = new TextBox[6];
        /// <summary>
        /// Set during TryPaste so the per-cell TextChanged handler neither moves focus nor raises
        /// ValueChanged six times.
        /// </summary>
        private bool inserting;

        public PinCells(Font font)
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            WrapContents = false;
            Margin = Padding.Empty;
            AccessibleName = "Six-digit pairing PIN";
            for (var index = 0; index < cells.Length; index++)
            {
                var position = index;
                var cell = new TextBox
                {
                    Width = 32,
                    MaxLength = 1,
                    TextAlign = HorizontalAlignment.Center,
                    Font = font,
                    Margin = new Padding(0, 0, 4, 0),
                    AccessibleName = $"PIN digit {index + 1}"
                };
                cells[index] = cell;
                // Printable characters other than 0-9 are rejected; control characters such as
                // Backspace still pass.
                cell.KeyPress += (_, args) => args.Handled = !char.IsControl(args.KeyChar) && !IsDigit(args.KeyChar);
                cell.TextChanged += (_, _) =>
                {
                    if (inserting)
                    {
                        return;
                    }
                    // A digit moves focus to the next cell; the last cell keeps focus.
                    if (cell.Text.Length == 1 && IsDigit(cell.Text[0]) && position + 1 < cells.Length)
                    {
                        FocusCell(position + 1);
                    }
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                };
                cell.KeyDown += (_, args) => HandleKey(position, args);
                Controls.Add(cell);
            }
        }

        public string Value
        {
            get
            {
                // Empty cells add nothing, so a partial entry such as "12" is returned as is. A
                // full code has to be confirmed by length.
                var value = string.Concat(cells.Select(static cell => cell.Text));
                return value.All(IsDigit) ? value : string.Empty;
            }
        }

        public event EventHandler? ValueChanged;
        public event EventHandler? Submitted;

        public void FocusFirst() => FocusCell(0);

        /// <summary>
        /// Accepts only exactly six ASCII digits after trimming, so " 123456\n" fills the cells and
        /// "123 456" is ignored.
        /// </summary>
        public void TryPaste(string clipboard)
        {
            var digits = clipboard.Trim();
            if (digits.Length != cells.Length || !digits.All(IsDigit))
            {
                return;
            }
            inserting = true;
            for (var index = 0; index < cells.Length; index++)
            {
                cells[index].Text = digits[index].ToString();
            }
            inserting = false;
            ValueChanged?.Invoke(this, EventArgs.Empty);
            FocusCell(cells.Length - 1);
        }

        private void FocusCell(int position)
        {
            cells[position].Focus();
            // Selecting the contents lets the next keystroke replace the single allowed character.
            cells[position].SelectAll();
        }

        private void HandleKey(int position, KeyEventArgs args)
        {
            if (args.KeyCode == Keys.Enter)
            {
                args.SuppressKeyPress = true;
                Submitted?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Backspace in an empty cell moves to the previous one and selects it, so a second
            // Backspace removes that digit.
            if (args.KeyCode == Keys.Back && cells[position].Text.Length == 0 && position > 0)
            {
                args.SuppressKeyPress = true;
                FocusCell(position - 1);
                return;
            }
            if (args.Control && args.KeyCode == Keys.V)
            {
                args.SuppressKeyPress = true;
                // Clipboard.GetText throws ExternalException when the clipboard cannot be opened;
                // the paste is then skipped.
                try { TryPaste(Clipboard.GetText()); }
                catch (ExternalException) { /* Typing the code remains available. */ }
            }
        }

        /// <summary>
        /// Matches only ASCII 0-9, unlike char.IsDigit, which also accepts other Unicode decimal
        /// digits.
        /// </summary>
        private static bool IsDigit(char value) => value is >= '0' and <= '9';
    }
}
