/*
 * Draws the page's small line icons and builds the desktop Wi-Fi pairing page, then keeps its
 * nearby-device list in step with a DNS-SD browse. DesktopWireless picks one of four layouts from
 * account permission, PIN pairing and an existing paired code. Only the discovery layout stores
 * its list panel, status label and PIN button in fields, which RefreshNearby then updates.
 * RefreshNearby starts the browse lazily, rebuilds rows only when the peer snapshot changes, and
 * drops the browse once the window is closing or hidden or the list panel is gone.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bellalia;

// Paired Wi-Fi/desktop transfer page.
internal sealed partial class TransferWindow
{
    /// <summary>
    /// Each symbol is drawn on a 16 by 16 design grid that the transforms map onto bounds. A symbol
    /// name not listed in the switch draws nothing.
    /// </summary>
    private static void PaintSymbol(Graphics canvas, string symbol, Color color, Rectangle bounds)
    {
        // Saving the graphics state first lets the icon's own transforms and smoothing mode be
        // undone by the Restore at the end.
        var saved = canvas.Save();
        canvas.TranslateTransform(bounds.X, bounds.Y);
        // Example: a 32 by 24 bounds gives scale factors 2 and 1.5, so grid point (8, 8) lands 16
        // pixels right and 12 down from the bounds corner.
        canvas.ScaleTransform(bounds.Width / 16f, bounds.Height / 16f);
        canvas.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, 1.25f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var fill = new SolidBrush(color);
        switch (symbol)
        {
            case "home": canvas.DrawLines(pen, [new Point(1, 7), new Point(8, 1), new Point(15, 7)]); canvas.DrawLines(pen, [new Point(3, 6), new Point(3, 14), new Point(6, 14), new Point(6, 10), new Point(10, 10), new Point(10, 14), new Point(13, 14), new Point(13, 6)]); break;
            case "transfer": canvas.DrawLine(pen, 5, 2, 5, 14); canvas.DrawLine(pen, 11, 2, 11, 14); canvas.DrawLines(pen, [new Point(2, 5), new Point(5, 2), new Point(8, 5)]); canvas.DrawLines(pen, [new Point(8, 11), new Point(11, 14), new Point(14, 11)]); break;
            case "sync": canvas.DrawLine(pen, 2, 5, 14, 5); canvas.DrawLine(pen, 2, 11, 14, 11); canvas.DrawLines(pen, [new Point(11, 2), new Point(14, 5), new Point(11, 8)]); canvas.DrawLines(pen, [new Point(5, 8), new Point(2, 11), new Point(5, 14)]); break;
            case "clock": canvas.DrawEllipse(pen, 1.5f, 1.5f, 13, 13); canvas.DrawLines(pen, [new Point(8, 4), new Point(8, 8), new Point(11, 10)]); break;
            // One tick is drawn at the top, then the grid turns 45 degrees about the centre (8,
            // 8). Eight passes place ticks all round the gear and bring the angle back to where it
            // started.
            case "settings": for (var i = 0; i < 8; i++) { canvas.DrawLine(pen, 8, 1, 8, 3); canvas.TranslateTransform(8, 8); canvas.RotateTransform(45); canvas.TranslateTransform(-8, -8); } canvas.DrawEllipse(pen, 2.5f, 2.5f, 11, 11); canvas.DrawEllipse(pen, 6, 6, 4, 4); break;
            // The grid is rotated about its centre so the two overlapping open arcs and the bar
            // between them lie on a diagonal.
            case "link": canvas.TranslateTransform(8, 8); canvas.RotateTransform(-42); canvas.DrawArc(pen, -7, -2.7f, 8, 5.4f, 35, 290); canvas.DrawArc(pen, -1, -2.7f, 8, 5.4f, 215, 290); canvas.DrawLine(pen, -2, 0, 2, 0); break;
            case "download": canvas.DrawEllipse(pen, 1.5f, 1.5f, 13, 13); canvas.DrawLine(pen, 8, 4, 8, 11); canvas.DrawLines(pen, [new Point(5, 8), new Point(8, 11), new Point(11, 8)]); break;
            case "cable": canvas.DrawLines(pen, [new Point(2, 14), new Point(5, 11), new Point(7, 11), new Point(11, 7)]); canvas.DrawPolygon(pen, [new Point(7, 7), new Point(11, 3), new Point(14, 6), new Point(10, 10)]); canvas.DrawLine(pen, 11, 3, 13, 1); canvas.DrawLine(pen, 14, 6, 16, 4); break;
            case "chevron": canvas.DrawLines(pen, [new Point(6, 3), new Point(11, 8), new Point(6, 13)]); break;
            case "arrow": canvas.DrawLine(pen, 2, 8, 13, 8); canvas.DrawLines(pen, [new Point(9, 4), new Point(13, 8), new Point(9, 12)]); break;
            case "wifi": canvas.DrawArc(pen, -1, 3, 18, 15, 212, 116); canvas.DrawArc(pen, 2, 6, 12, 10, 211, 118); canvas.DrawArc(pen, 5, 9, 6, 6, 209, 122); canvas.FillEllipse(fill, 7.2f, 12.5f, 1.6f, 1.6f); break;
            case "account": canvas.DrawEllipse(pen, 1.5f, 1.5f, 13, 13); canvas.DrawEllipse(pen, 6, 4, 4, 4); canvas.DrawArc(pen, 4, 9, 8, 7, 190, 160); break;
            case "bars": canvas.DrawLine(pen, 1, 13, 15, 13); canvas.DrawLine(pen, 4, 11, 4, 8); canvas.DrawLine(pen, 8, 11, 8, 4); canvas.DrawLine(pen, 12, 11, 12, 6); break;
            case "info": canvas.DrawEllipse(pen, 1.5f, 1.5f, 13, 13); canvas.FillEllipse(fill, 7.2f, 4.2f, 1.6f, 1.6f); canvas.DrawLine(pen, 8, 7, 8, 11); break;
            // The tick uses its own white pen so it stays visible on the disc filled with color.
            case "check": canvas.FillEllipse(fill, 1, 1, 14, 14); using (var mark = new Pen(Color.White, 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) canvas.DrawLines(mark, [new Point(4, 8), new Point(7, 11), new Point(12, 5)]); break;
            case "phone": case "android":
                // Both names share one rounded outline: phone is 8 wide from x 4 with its bar at
                // the top, and android is 10 wide from x 3 with its bar at the bottom.
                using (var path = Rounded(new Rectangle(symbol == "phone" ? 4 : 3, 1, symbol == "phone" ? 8 : 10, 14), 2)) canvas.DrawPath(pen, path);
                canvas.DrawLine(pen, 7, symbol == "phone" ? 3 : 13, 9, symbol == "phone" ? 3 : 13); break;
            case "display": canvas.DrawRectangle(pen, 1, 2, 14, 9); canvas.DrawLine(pen, 8, 11, 8, 14); canvas.DrawLine(pen, 5, 14, 11, 14); break;
            case "laptop": canvas.DrawLines(pen, [new Point(3, 11), new Point(3, 3), new Point(13, 3), new Point(13, 11)]); canvas.DrawPolygon(pen, [new Point(3, 11), new Point(13, 11), new Point(15, 13), new Point(1, 13)]); break;
        }
        canvas.Restore(saved);
    }

    /// <summary>
    /// States are checked in priority order: an incoming transfer on display, then an active
    /// transfer, then PIN pairing, then whether a paired code exists. For an active transfer, a
    /// running operation shows Receiving when it is automatic and Sending otherwise. A finished
    /// transfer shows a failure or delivered message.
    /// </summary>
    private string WirelessToolbarTitle()
    {
        if (displayedIncoming != null) return "Receiving";
        if (activeTransfer is { } transfer)
            return operation != null ? (transfer.Automatic ? "Receiving" : "Sending") : (transfer.Failed ? "Transfer stopped" : "Delivered");
        if (pinPairing) return pairingDevice != null ? "Enter PIN" : "My pairing code";
        return app.PairedWirelessCode == null ? "Connect" : "Connected";
    }

    /// <summary>
    /// Returns early with a smaller layout when wireless is not allowed, when PIN pairing is under
    /// way, or when a paired code exists.
    /// </summary>
    private Control DesktopWireless()
    {
        var stack = Stack();
        Add(stack, Link("Back to Home", () => Go(Page.Home)), 7);
        if (!account.CanUseWireless)
        {
            Add(stack, Header("Nearby devices", "Connect your devices over Wi-Fi."), 14);
            Add(stack, ResponsiveCards(
                WirelessAccountRequiredCard(),
                Card("Use a cable", "Connect an iPhone to this PC for cable transfers.", Button("Cable setup", () => Go(Page.Receive, TransferMode.Cable)))), 0);
            return stack;
        }
        if (pinPairing) { Add(stack, DesktopPinPage(), 0); return stack; }
        if (app.PairedWirelessCode != null) { Add(stack, ConnectedDesktop(), 0); return stack; }
        Add(stack, Header("Nearby devices", "Choose a device, enter a six-digit PIN, or use a QR pairing link."), 14);
        var discovery = Stack();
        Add(discovery, LabelText("Available now", sectionFont, DesktopPalette.Ink), 8);
        // These controls replace any left from an earlier render. RefreshNearby fills the rows and
        // sets the status text.
        nearbyRows = Stack();
        Add(discovery, nearbyRows, 8);
        nearbyStatus = LabelText("Looking for nearby devices…", smallFont, DesktopPalette.Muted);
        Add(discovery, nearbyStatus, 0);
        var ready = Stack();
        Add(ready, new DeviceArt(homeRadar), 10);
        var invite = app.LastInvite(TransferMode.Wireless);
        Add(ready, HorizontalPair(Badge(invite == null ? "Nearby sharing" : "Ready to receive"), LabelText("Same Wi-Fi", smallFont, DesktopPalette.Muted)), 10);
        var showCode = AsyncButton("Show my code", BeginHostPin, false);
        // The pairing actions are disabled while another operation runs.
        showCode.Enabled = operation == null;
        // With no selected device the click finishes without doing anything, and the button also
        // starts disabled in that case.
        var discoveryPin = AsyncButton("Enter six-digit PIN", () => selectedNearby == null ? Task.CompletedTask : BeginNearbyPin(selectedNearby), false);
        discoveryPin.Enabled = operation == null && selectedNearby != null;
        // The button is kept in a field so RefreshNearby can change its Enabled state when the
        // selection changes.
        discoveryPinButton = discoveryPin;
        // The button toggles directEntry and renders the page again, which adds or leaves out the
        // pairing-link block below.
        var advanced = Button(directEntry ? "Hide pairing link" : "Use QR or pairing link", () => { directEntry = !directEntry; Render(); });
        advanced.Enabled = operation == null;
        var fallback = Button("Use a cable", () => Go(Page.Receive, TransferMode.Cable));
        Add(ready, Actions(discoveryPin, advanced), 8);
        Add(ready, Actions(showCode, fallback), 10);
        if (directEntry) Add(ready, DirectWirelessPairing(app.LastInvite(TransferMode.Wireless)), 10);
        Add(ready, Status(), 0);
        Add(stack, ResponsiveCards(ready, discovery), 0);
        return stack;
    }

    private void RefreshNearby()
    {
        // The browse is torn down if the window is closing or hidden, or if the list panel is
        // missing or disposed. Clearing shownNearby makes the next valid call start a new browse
        // and rebuild the rows.
        if (closing || !Visible || nearbyRows is not { IsDisposed: false } rows ||
            nearbyStatus is not { } status)
        {
            browsing?.Dispose(); browsing = null; shownNearby = null; return;
        }
        // A browse starts only when none exists and nothing has been shown yet.
        if (shownNearby == null && browsing == null) browsing = WindowsDnsSd.StartBrowse();
        // When no browse is available, the peer list is empty.
        var peers = browsing is { IsAvailable: true } ? browsing.Snapshot() : [];
        // The comparison depends on order: the same peers in the same order leave the rows alone,
        // so controls are not rebuilt on every call. On the first pass shownNearby is null, so the
        // rows are always built.
        if (shownNearby != null && shownNearby.AsSpan().SequenceEqual(peers)) return;
        shownNearby = peers;
        // The selection is kept if it is still listed. Otherwise it falls back to the first peer,
        // or to null when the list is empty.
        if (selectedNearby == null || !peers.Contains(selectedNearby)) selectedNearby = peers.FirstOrDefault();
        if (discoveryPinButton is { IsDisposed: false } discoveryPin)
            // Enter PIN may start a verified local pairing. Do not offer it while the
            // current visible list has no selected device or another operation is active.
            discoveryPin.Enabled = operation == null && selectedNearby != null;
        // This covers three cases: discovery is unavailable, the list is empty, or peers exist and
        // the text is blank.
        status.Text = browsing is not { IsAvailable: true }
            ? "Nearby discovery is unavailable. Use a QR pairing link."
            : peers.Length == 0 ? "No devices found. Open Bellalia on the other device." : "";
        // The label is hidden whenever its text is the empty string.
        status.Visible = status.Text.Length != 0;
        rows.SuspendLayout();
        // The controls are copied to an array first, because disposing a child removes it from
        // Controls and would change the collection while it is being looped over.
        foreach (var child in rows.Controls.Cast<Control>().ToArray()) child.Dispose();
        // Resetting the row styles and count makes the new rows start from the top.
        rows.RowStyles.Clear();
        rows.RowCount = 0;
        // A click on a row is ignored while an operation runs. Otherwise it selects that peer and
        // starts PIN pairing with it.
        foreach (var peer in peers) Add(rows, HomeRow(peer.Name, "Nearby", "display", () =>
        {
            if (operation != null) return;
            selectedNearby = peer;
            BeginNearbyPin(peer);
        }), 6);
        // This pairs with SuspendLayout above, so the removals and additions are laid out in one
        // pass.
        rows.ResumeLayout();
    }
}
