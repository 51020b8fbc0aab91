/*
 * Main window of the desktop transfer app: it builds a sidebar, toolbar and scrolling viewport,
 * owns the tray icon, and drives background wireless receiving. StartResident starts a one-second
 * maintenance timer whose tick refreshes nearby peers and the account, then calls
 * UpdateWirelessReceive. That method either restores pending wireless files or creates a new
 * wireless invite when receiving is on. Events from PairedTransfer reach the UI thread through
 * QueueReceiveUpdate and PostToWindow, which fold repeated requests into one posted call. The
 * receiveEnabled flag persists across launches through a marker file, and UpdateTray derives the
 * tray and sidebar labels from it and from account state.
 */
using System.Collections;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Bellalia;

sealed partial class TransferWindow : Form
{
    const string AppleDevicesProduct = "9NP83LWLPZ9K";
    const string AppName = "Bellalia";
    /// <summary>
    /// Transfer backend whose wireless invite, pending-file and incoming-progress state this window
    /// reads and drives.
    /// </summary>
    readonly PairedTransfer app;
    readonly DesktopAccount account = new();
    /// <summary>
    /// The receive marker's existence records that receiving was switched on; the constructor reads
    /// it and ToggleReceiving creates or deletes it.
    /// </summary>
    readonly string onboardingMarker, receiveMarker;
    readonly NotifyIcon tray = new();
    readonly ContextMenuStrip trayMenu = new();
    readonly ToolStripMenuItem trayReady = new("Ready to receive"), trayStartup = new("Launch at sign-in");
    /// <summary>
    /// Its Tick handler is attached and the timer started only in StartResident, so no background
    /// receiving happens before that call.
    /// </summary>
    readonly System.Windows.Forms.Timer receiveMaintenance = new()
    {
        Interval = 1000,
    };
    /// <summary>
    /// Polls app.IncomingWireless every 100 ms, but only while UpdateIncomingVisibility finds
    /// CanShowIncoming true.
    /// </summary>
    readonly System.Windows.Forms.Timer incomingRefresh = new()
    {
        Interval = 100,
    };
    /// <summary>
    /// Token handed to account refreshes, invite creation and silent inbox restores, so that
    /// background work can be cancelled.
    /// </summary>
    readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// UTC backoff times: invite attempts are spaced 10 seconds apart and restore retries wait 5
    /// seconds after a failure; DateTime.MinValue means try at once.
    /// </summary>
    DateTime nextReceiveAttempt, nextRestoreAttempt;
    /// <summary>
    /// restoringAutomatically blocks overlapping RestoreWirelessInbox runs; closing is set by the
    /// tray's quit item and stops most further work.
    /// </summary>
    bool receiveEnabled, restoringAutomatically, showQr, closing, resourcesDisposed;
    /// <summary>
    /// Set to 0 or 1 only through Interlocked, so at most one UpdateWirelessReceive call is queued
    /// on the UI thread at a time.
    /// </summary>
    int receiveUpdatePosted;
    readonly TableLayoutPanel frame = new()
    {
        Dock = DockStyle.Fill,
        ColumnCount = 3,
        RowCount = 1,
    };
    readonly Panel viewport = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        BackColor = DesktopPalette.Paper,
    };
    TableLayoutPanel? stage;
    Label? toolbarTitle;
    Label? sidebarStatus;
    Label? sidebarPlan;
    bool welcomeShown;
    readonly Dictionary<Page, Button> navigation = [];
    /// <summary>
    /// Per page and mode messages; the (Send, Wireless) entry carries wireless receive status and
    /// error text.
    /// </summary>
    readonly Dictionary<(Page Page, TransferMode Mode), string> notices = [];
    readonly List<(string Folder, TransferFile File)> activity = [];
    readonly Font brandFont = new("Segoe UI Semibold", 12F);
    readonly Font heroFont = new("Segoe UI", 25.5F, FontStyle.Bold);
    readonly Font compactHeroFont = new("Segoe UI", 19.5F, FontStyle.Bold);
    readonly Font titleFont = new("Segoe UI", 25.5F, FontStyle.Bold);
    readonly Font welcomeFont = new("Segoe UI", 19.5F, FontStyle.Bold);
    readonly Font subtitleFont = new("Segoe UI", 11.25F);
    readonly Font sectionFont = new("Segoe UI Semibold", 10F);
    readonly Font featureFont = new("Segoe UI", 13F, FontStyle.Bold);
    readonly Font codeFont = new("Consolas", 13F, FontStyle.Bold);
    readonly Font bodyFont = new("Segoe UI", 9.75F);
    readonly Font buttonFont = new("Segoe UI Semibold", 9.75F);
    readonly Font smallFont = new("Segoe UI", 9F);
    readonly Image? homeRadar = LoadImage("Bellalia.HomeRadar.png");
    /// <summary>
    /// Non-null while an operation runs; receiving, incoming display and re-rendering all wait
    /// while it is set.
    /// </summary>
    CancellationTokenSource? operation;
    Label? feedback;
    TransferProgressPanel? progressPanel;
    /// <summary>
    /// Last incoming package handed to progressPanel, compared by reference in RefreshIncoming to
    /// skip updates that change nothing.
    /// </summary>
    LanIncomingProgress? displayedIncoming;
    ActiveTransfer? activeTransfer;
    Page page = Page.Home;
    TransferMode mode = TransferMode.Wireless;
    string sendCode = "";
    string? displayedWirelessPair;
    WindowsDnsSd.Browse? browsing;
    TableLayoutPanel? nearbyRows;
    Label? nearbyStatus;
    NearbyPeer? selectedNearby;
    NearbyPeer[]? shownNearby;
    bool pinPairing, directEntry;
    string? pairingDevice, wirelessDevice;
    PinPrompt? pinPrompt;
    IReadOnlyList<TransferFile> selection = [], prepared = [], received = [];
    HistoryFilter historyFilter;
    TransferFile? selectedActivity;
    DateTime? pinDeadline;
    Label? pinDeadlineLabel;
    Button? discoveryPinButton;
    public TransferWindow(
        PairedTransfer app,
        string onboardingMarker,
        string receiveMarker)
    {
        this.app = app;
        this.onboardingMarker = onboardingMarker;
        this.receiveMarker = receiveMarker;
        // Receiving resumes at launch only when local wireless is in use and the marker file
        // remains from an earlier run.
        receiveEnabled = app.UsesLocalWireless &&
            File.Exists(receiveMarker);

        Text = AppName;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = DesktopPalette.Paper;
        ForeColor = DesktopPalette.Ink;
        // DPI scaling against a 96 DPI base, so the sizes set below are logical pixels.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(1200, 760);
        MinimumSize = SizeFromClientSize(new Size(680, 480));
        Font = bodyFont;
        StartPosition = FormStartPosition.CenterScreen;

        // Three columns: a 200 px sidebar, a 1 px divider panel and the content, which takes the
        // rest.
        frame.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
        frame.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1F));
        frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        frame.Controls.Add(CreateNavigation(), 0, 0);
        frame.Controls.Add(new Panel
        {
            BackColor = DesktopPalette.Line,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        }, 1, 0);
        var main = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 2,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Fixed 48 px toolbar row; the viewport fills the remaining height.
        main.RowStyles.Add(new RowStyle(SizeType.Absolute,
            48F));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        main.Controls.Add(CreateToolbar(), 0, 0);
        main.Controls.Add(viewport, 0, 1);
        frame.Controls.Add(main, 2, 0);
        viewport.Margin = Padding.Empty;
        viewport.ClientSizeChanged += (_, _) => ResizeStage();
        Shown += (_, _) => ShowWelcome();
        Controls.Add(frame);
        ConfigureTray();
        account.Changed += RefreshAccountView;
        account.Allowance.Changed += RefreshAccountView;
        incomingRefresh.Tick += (_, _) => RefreshIncoming();
        // Hiding the window while PIN pairing is in progress cancels the current operation; the
        // nearby list and the incoming display are refreshed because CanShowIncoming depends on
        // Visible.
        VisibleChanged += (_, _) =>
        {
            if (!Visible && pinPairing)
            {
                operation?.Cancel();
            }
            RefreshNearby();
            UpdateIncomingVisibility();
        };
        // Minimizing has the same effect on PIN pairing as hiding, and the incoming display is
        // re-evaluated.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized && pinPairing)
            {
                operation?.Cancel();
            }
            UpdateIncomingVisibility();
        };
        Render();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Clamps the window to the screen's working area less a 12 logical pixel margin on each
        // side, then centres it. Example at 96 DPI with a 1366×728 area: maximum is 1342×704, so
        // the height shrinks to 704 and the top lands at area.Top + 12.
        var area = Screen.FromControl(this).WorkingArea;
        var margin = LogicalToDeviceUnits(12);
        var maximum = new Size(area.Width - 2 * margin,
            area.Height - 2 * margin);
        // The minimum size is clamped first, because a form can't be made smaller than its
        // MinimumSize and the Size assignment below would otherwise be undone.
        MinimumSize = new Size(Math.Min(MinimumSize.Width, maximum.Width),
            Math.Min(MinimumSize.Height, maximum.Height));
        Size = new Size(Math.Min(Width, maximum.Width),
            Math.Min(Height, maximum.Height));
        Location = new Point(area.Left + (area.Width - Width) / 2,
            area.Top + (area.Height - Height) / 2);
    }

    public void StartResident()
    {
        app.WirelessPackageReady += QueueReceiveUpdate;
        // Tick order: nearby peers, pending PIN status, account refresh (the allowance only while
        // the window is visible and not minimized), then the receive update. Last comes a
        // re-render, but only if the paired wireless code differs from the one last displayed and
        // the window is idle on Home or the wireless page.
        receiveMaintenance.Tick += async (_, _) =>
            {
                RefreshNearby();
                UpdatePendingPinStatus();
                account.Refresh(shutdown.Token, false);
                if (Visible && WindowState != FormWindowState.Minimized)
                {
                    account.Allowance.Refresh(shutdown.Token, false);
                }
                await UpdateWirelessReceive();
                if (displayedWirelessPair != app.PairedWirelessCode &&
                    Visible && operation == null &&
                    activeTransfer == null &&
                    (page == Page.Home ||
                    OnWirelessConnection))
                {
                    Render();
                }
            };
        receiveMaintenance.Start();
        // Queues one update at once, so the first invite attempt doesn't wait for the first tick.
        QueueReceiveUpdate();
    }

    public void RequestOpen()
    {
        PostToWindow(OpenWindow);
    }

    /// <summary>
    /// Returns false when the form is disposed, has no handle yet, or BeginInvoke throws because
    /// the handle went away in between; callers use false to undo their bookkeeping.
    /// </summary>
    bool PostToWindow(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return false;
        }
        try
        {
            BeginInvoke(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    void ConfigureTray()
    {
        trayMenu.Items.Add("Open Bellalia", null, (_, _) => OpenWindow());
        trayReady.Enabled = app.UsesLocalWireless;
        // The ready item toggles receiving; ToggleReceiving ignores the click while pairing or
        // without wireless entitlement.
        trayReady.Click += async (_, _) => await ToggleReceiving();
        trayMenu.Items.Add(trayReady);
        trayStartup.Click += (_, _) => ToggleStartup();
        trayMenu.Items.Add(trayStartup);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Quit Bellalia", null, (_, _) =>
        {
            closing = true;
            Close();
        });
        try
        {
            // If the startup state can't be read because of I/O, access or security errors, the
            // menu item is disabled instead of showing a guessed state.
            trayStartup.Checked = WindowsStartup.IsEnabled();
        }
        catch (Exception error)
        when (error is IOException or UnauthorizedAccessException or
              System.Security.SecurityException)
        {
            trayStartup.Enabled = false;
        }
        // Falls back to the system application icon when the executable has no associated icon.
        tray.Icon = Icon ?? SystemIcons.Application;
        tray.ContextMenuStrip = trayMenu;
        tray.DoubleClick += (_, _) => OpenWindow();
        // Clicking a balloon opens the window on the wireless receive page, where receive notices
        // are shown.
        tray.BalloonTipClicked += (_, _) =>
        {
            OpenWindow();
            Go(Page.Receive, TransferMode.Wireless);
        };
        UpdateTray();
        tray.Visible = true;
    }

    void OpenWindow()
    {
        if (closing || IsDisposed)
        {
            return;
        }
        Show();
        // A minimized window is restored before activation, or Activate would leave it minimized.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
    }

    void UpdateTray()
    {
        // pairedWireless means a wireless invite currently exists.
        var pairedWireless = app.UsesLocalWireless &&
            app.LastInvite(TransferMode.Wireless) != null;
        var canUseWireless = account.CanUseWireless;
        var accountStatus = account.Linked
            ? "Verifying account link"
            : "Link an account for Wi-Fi";
        trayReady.Enabled = app.UsesLocalWireless && canUseWireless;
        trayReady.Checked = receiveEnabled &&
            canUseWireless;
        // Example: without wireless entitlement on a linked account the item reads "Verifying
        // account link"; when entitled and enabled but with no invite it reads the
        // waiting-for-a-local-network text.
        trayReady.Text = !canUseWireless ? accountStatus
            : receiveEnabled && !pairedWireless
            ? "Ready to receive (waiting for a local network)"
            : "Ready to receive";
        var status = !canUseWireless ? accountStatus :
            pairedWireless ? "Ready to receive" :
            (receiveEnabled ? "Waiting for a local network" :
             "Receiving is off");
        tray.Text = AppName + " · " + status;
        if (sidebarPlan != null)
        {
            sidebarPlan.Text = account.CurrentPlanTitle ?? "Account and plan";
        }
        if (sidebarStatus != null)
        {
            // Once a paired wireless code exists the sidebar shows "Connected"; the blue colour is
            // used when there is a paired code or an invite.
            sidebarStatus.Text = app.PairedWirelessCode == null
                ? status
                : "Connected";
            sidebarStatus.ForeColor = app.PairedWirelessCode == null &&
                !pairedWireless
                    ? DesktopPalette.Muted
                    : DesktopPalette.Blue;
        }
    }

    async Task ToggleReceiving()
    {
        if (closing || pinPairing || !app.UsesLocalWireless ||
            !account.CanUseWireless)
        {
            return;
        }
        receiveEnabled = !receiveEnabled;
        // Clears the backoff so switching on tries for an invite at once instead of waiting out
        // the 10-second spacing.
        nextReceiveAttempt = DateTime.MinValue;
        if (!receiveEnabled)
        {
            showQr = false;
            app.PauseWirelessReceive();
        }
        try
        {
            // Persisting the setting can fail; the in-memory toggle still applies for this
            // session, and only a notice reports the failure.
            Directory.CreateDirectory(Path.GetDirectoryName(receiveMarker)!);
            if (receiveEnabled)
            {
                File.WriteAllText(receiveMarker, string.Empty);
            }
            else
            {
                File.Delete(receiveMarker);
            }
        }
        catch (Exception error)
        when (error is IOException or UnauthorizedAccessException)
        {
            ShowDesktopNotice(
                "Couldn’t remember this receive setting for your next launch.");
        }
        UpdateTray();
        RenderReceivePage();
        await UpdateWirelessReceive();
    }

    void QueueReceiveUpdate()
    {
        // Exchange returns the previous value: 1 means an update is already queued, so this
        // request is folded into it.
        if (Interlocked.Exchange(ref receiveUpdatePosted, 1) != 0)
        {
            return;
        }
        if (!PostToWindow(async () =>
            {
                // The flag is cleared before the update runs, so requests that arrive during the
                // update queue a fresh one.
                Interlocked.Exchange(ref receiveUpdatePosted, 0);
                await UpdateWirelessReceive();
            }))
        {
            // If posting failed, the flag is reset so that later requests aren't blocked forever.
            Interlocked.Exchange(ref receiveUpdatePosted, 0);
        }
    }

    async Task UpdateWirelessReceive()
    {
        if (closing || !app.UsesLocalWireless)
        {
            return;
        }
        // Losing wireless entitlement pauses receiving and hides the QR code, though
        // receiveEnabled keeps its value for when entitlement returns.
        if (!account.CanUseWireless)
        {
            showQr = false;
            app.PauseWirelessReceive();
        }
        // While a restore is running, the whole update is skipped; the restore's finally block
        // queues a new update.
        if (restoringAutomatically)
        {
            return;
        }
        // Pending files are restored before any new invite, subject to the 5-second retry backoff
        // after a failed restore.
        if (app.HasPendingWirelessFiles && DateTime.UtcNow >= nextRestoreAttempt)
        {
            await RestoreWirelessInbox();
        }
        // A new invite is created only when entitled, enabled, idle, with no pending files, no
        // existing wireless invite and the backoff elapsed.
        if (closing || !account.CanUseWireless || !receiveEnabled ||
            app.HasPendingWirelessFiles ||
            operation != null || app.LastInvite(TransferMode.Wireless) != null ||
            DateTime.UtcNow < nextReceiveAttempt)
        {
            return;
        }
        // The backoff is set before the await, so ticks that arrive during invite creation can't
        // start a second invite.
        nextReceiveAttempt = DateTime.UtcNow.AddSeconds(10);
        try
        {
            await app.CreateInvite(TransferMode.Wireless, shutdown.Token);
            // Entitlement is checked again after the await, since the account may have changed
            // while the invite was being created.
            if (account.CanUseWireless)
            {
                notices.Remove((Page.Send, TransferMode.Wireless));
            }
            else
            {
                app.PauseWirelessReceive();
            }
        }
        catch (OperationCanceledException) when (closing)
        {
        }
        catch (Exception error)
        when (error is IOException or UnauthorizedAccessException or
                      InvalidOperationException)
        {
            // Known failures become the wireless notice; the next attempt waits for the backoff
            // set above.
            notices[(Page.Send, TransferMode.Wireless)] = error.Message;
        }
        if (closing)
        {
            return;
        }
        UpdateTray();
        RenderReceivePage();
    }

    bool OnWirelessConnection => page == Page.Send &&
        mode == TransferMode.Wireless && app.UsesLocalWireless;

    void RenderReceivePage()
    {
        if (OnWirelessConnection && operation == null && activeTransfer == null)
        {
            Render();
        }
    }

    /// <summary>
    /// The live incoming view needs a visible, non-minimized window on the wireless page, no
    /// operation, receiving on or a paired code, wireless entitlement, and either no active
    /// transfer or an automatic one.
    /// </summary>
    bool CanShowIncoming =>
        !closing && Visible && WindowState != FormWindowState.Minimized &&
        OnWirelessConnection && operation == null &&
        (receiveEnabled || app.PairedWirelessCode != null) &&
        account.CanUseWireless &&
        (activeTransfer == null || activeTransfer.Automatic);

    void UpdateIncomingVisibility()
    {
        if (closing || !IsHandleCreated)
        {
            return;
        }
        incomingRefresh.Enabled = CanShowIncoming;
        RefreshIncoming();
    }

    void RefreshIncoming()
    {
        var incoming = CanShowIncoming ? app.IncomingWireless : null;
        // Reference comparison: an unchanged package object needs no update.
        if (incoming == displayedIncoming)
        {
            return;
        }
        // Any switch between having and not having an incoming package rebuilds the page; only
        // updates from one package to another are applied in place.
        if (incoming is null || displayedIncoming is null)
        {
            // An incoming package that disappears while it could still be shown, with nothing left
            // to restore and no restore running, is reported as a dropped connection.
            if (incoming is null && CanShowIncoming &&
                !app.HasPendingWirelessFiles && !restoringAutomatically)
            {
                notices[(Page.Send, TransferMode.Wireless)] =
                    "The connection closed before the package finished. Ask the sender to try again.";
            }
            Render();
            return;
        }
        displayedIncoming = incoming;
        progressPanel?.ShowIncomingPackage(incoming);
    }

    /// <summary>
    /// Takes one of two paths. If the wireless page is in view and idle, files arrive through Run
    /// as an automatic active transfer with visible progress. Otherwise they are received silently,
    /// and the result is reported as a notice and a tray balloon.
    /// </summary>
    async Task RestoreWirelessInbox()
    {
        restoringAutomatically = true;
        List<TransferFile> files = [];
        var activityProgress = new LatestProgress();
        try
        {
            if (Visible && WindowState != FormWindowState.Minimized &&
                OnWirelessConnection && operation == null &&
                (activeTransfer == null || activeTransfer.Automatic))
            {
                // An earlier automatic transfer is cleared so that Run can start a new one.
                activeTransfer = null;
                await Run(async (progress, cancellation) =>
                    {
                        try
                        {
                            await app.ReceivePendingWireless(progress,
                                cancellation,
                                file => files.Add(file));
                        }
                        finally
                        {
                            // In the finally block, so files received before a failure or
                            // cancellation are still recorded.
                            RememberReceived(files);
                        }
                        return ReceivedStatus(files.Count,
                            (progress as LatestProgress)?.Value);
                    }, new ActiveTransfer([], true));
                // A failed foreground restore is retried 5 seconds later.
                if (activeTransfer?.Failed ?? false)
                {
                    nextRestoreAttempt = DateTime.UtcNow.AddSeconds(5);
                }
                return;
            }
            string? failure = null;
            try
            {
                // The silent path uses the shutdown token, so only closing cancels it.
                await app.ReceivePendingWireless(activityProgress,
                    shutdown.Token, file => files.Add(file));
            }
            catch (OperationCanceledException) when (closing)
            {
            }
            catch (Exception error) when (error is IOException or
                InvalidDataException or UnauthorizedAccessException)
            {
                failure = error.Message;
                nextRestoreAttempt = DateTime.UtcNow.AddSeconds(5);
            }
            if (closing)
            {
                return;
            }
            RememberReceived(files);
            var status = failure ?? ReceivedStatus(files.Count,
                activityProgress.Value);
            notices[(Page.Send, TransferMode.Wireless)] = status;
            // A balloon appears only when files arrived or the restore failed; a plain "Waiting
            // for files." stays a page notice.
            if (files.Count > 0 || failure != null)
            {
                ShowDesktopNotice(status);
            }
            // Pattern precedence makes this page is (Home or Activity), combined with the two idle
            // checks.
            var onHome = operation == null && activeTransfer == null &&
                page is Page.Home or Page.Activity;
            if (onHome)
            {
                Render();
            }
            else
            {
                RenderReceivePage();
            }
        }
        finally
        {
            restoringAutomatically = false;
            // After the flag is cleared, another update is queued if files are still pending and
            // the backoff has elapsed, because updates during the restore returned early.
            if (!closing && app.HasPendingWirelessFiles &&
                DateTime.UtcNow >= nextRestoreAttempt)
            {
                QueueReceiveUpdate();
            }
        }
    }

    static string ReceivedStatus(int count, TransferProgressSnapshot? progress)
    {
        // Counts files whose progress phase is Discarded; with no snapshot, failed is 0.
        var failed = progress?.Files.Count(file =>
            file.Phase == TransferProgressPhase.Discarded) ?? 0;
        // Examples: count 0, failed 1 gives the verification message; count 2, failed 1 gives "2
        // files are ready to open or save." plus the failed-verification sentence.
        var status = count switch
        {
            0 => failed > 0
                ? "The received package couldn’t be verified. Ask the sender to send it again."
                : "Waiting for files.",
            1 => "One file is ready to open or save.",
            _ => count + " files are ready to open or save.",
        };
        return count > 0 && failed > 0
            ? status + " A package failed verification."
            : status;
    }

    void ShowDesktopNotice(string message)
    {
        if (closing)
        {
            return;
        }
        tray.BalloonTipTitle = AppName;
        tray.BalloonTipText = message;
        // The balloon is requested with a 3.5-second timeout and is suppressed once closing.
        tray.ShowBalloonTip(3500);
    }

    Control CreateNavigation()
    {
        // Three rows: the navigation stack at the top, a stretching empty middle, and the plan and
        // status footer pinned at the bottom.
        var card = new RoundStack(20, DesktopPalette.SidebarPaper,
            DesktopPalette.CardPaper).SingleColumn();
        card.Dock = DockStyle.Fill;
        card.AutoSize = false;
        card.Margin = new Padding(10, 10, 0, 10);
        card.RowCount = 3;
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var panel = Stack(new Padding(12, 16, 12, 0));
        var brand = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Top,
            Margin = new Padding(6, 0, 0, 26),
        };
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 37F));
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var icon = base.Icon?.ToBitmap();
        var logo = new PictureBox
        {
            Size = new Size(28, 28),
            Margin = Padding.Empty,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = icon,
        };
        // ToBitmap creates a new bitmap, so it is disposed together with the picture box that
        // shows it.
        logo.Disposed += (_, _) => icon?.Dispose();
        brand.Controls.Add(logo, 0, 0);
        var title = LabelText(AppName, brandFont, DesktopPalette.Ink);
        title.Anchor = AnchorStyles.Left;
        title.Margin = Padding.Empty;
        brand.Controls.Add(title, 1, 0);
        Add(panel, brand);
        foreach (var (destination, label, symbol) in new[]
        {
            (Page.Home, "Home", "home"),
            (Page.Activity, "Activity", "clock"),
            (Page.Account, "Settings", "settings"),
            (Page.Receive, "Cable setup", "cable"),
        })
        {
            // The cable entry is set apart by a divider and opens the Receive page in cable mode;
            // the other entries use their page's default mode.
            if (destination == Page.Receive)
            {
                Add(panel, Divider(), 5);
            }
            var button = NavigationButton(label, symbol);
            button.Click += (_, _) =>
            {
                if (destination == Page.Receive)
                {
                    Go(Page.Receive, TransferMode.Cable);
                }
                else
                {
                    Go(destination);
                }
            };
            navigation[destination] = button;
            Add(panel, button);
        }
        // Extra sidebar entry that opens a download page through OpenStudioPage.
        var studio = NavigationButton("Get Bellalia", "download");
        studio.Click += (_, _) => OpenStudioPage(
            "https://downloads.example/bellalia/");
        Add(panel, studio);
        var footer = Stack(new Padding(12, 0, 12, 13));
        var plan = CreateCard(9);
        Add(plan, LabelText("Current plan", smallFont, DesktopPalette.Muted), 4);
        // Placeholder text until UpdateTray fills in the account's plan title.
        sidebarPlan = LabelText("Account and plan", buttonFont,
            DesktopPalette.Ink);
        Add(plan, sidebarPlan, 5);
        Add(plan, Link("Manage plan", () => Go(Page.Account)));
        Add(footer, plan, 7);
        // Starts empty; UpdateTray sets the text and colour.
        sidebarStatus = LabelText("", smallFont, DesktopPalette.Muted);
        Add(footer, sidebarStatus);
        card.Controls.Add(panel, 0, 0);
        card.Controls.Add(footer, 0, 2);
        return card;
    }

    /// <summary>
    /// Sidebar button style: muted, left-aligned text on the sidebar colour, with no visible edge.
    /// </summary>
    SurfaceButton NavigationButton(string label, string symbol) => new()
        {
            Text = label,
            AccessibleName = label,
            Font = bodyFont,
            Symbol = symbol,
            TextAlign = ContentAlignment.MiddleLeft,
            Height = 38,
            Radius = 9,
            Padding = new Padding(10, 0, 10, 0),
            Margin = new Padding(0, 0, 0, 4),
            BackColor = DesktopPalette.SidebarPaper,
            ForeColor = DesktopPalette.Muted,
            Edge = Color.Transparent,
        };
}
