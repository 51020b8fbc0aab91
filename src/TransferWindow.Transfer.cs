/*
 * Builds the transfer screen for sharing or receiving files over Wi-Fi or cable, and runs pairing,
 * sending and receiving through `Run`, which lets only one operation go at a time. `Run` keeps the
 * running operation's `CancellationTokenSource` in `operation` and the current `ActiveTransfer` in
 * `activeTransfer`. It stores each outcome message in `notices`, keyed by `(page, mode)`, so every
 * page and mode combination keeps its own status text. UI builders such as `SendCard`,
 * `ReceiveCard` and `Status` read this shared state when `Render` rebuilds the window. `SetNotice`
 * can also update the live `feedback` label directly, without a rebuild.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using QRCoder;

namespace Bellalia;

partial class TransferWindow
{
    /// <summary>
    /// Returns the wireless connection view when `OnWirelessConnection` is set. Otherwise it stacks
    /// a header, the connection and direction selectors, a details column and a guidance column.
    /// </summary>
    private Control Transfer()
    {
        // Any page other than `Page.Send` is treated as the receive direction.
        var send = page == Page.Send;
        if (OnWirelessConnection)
            return DesktopWireless();
        var panel = Stack();
        if (mode == TransferMode.Wireless)
            Add(panel, Link("Back to Home", () => Go(Page.Home)), 8);
        Add(panel, Header(mode == TransferMode.Cable ? "Cable setup" : "Connect",
            "Open Bellalia on the sending and receiving devices.", null), 19);

        // Each tuple is label, whether it is selected, and the click action. `Go(page, ...)` keeps
        // the current page and changes only the mode.
        var connection = Segments("Connection", new (string, bool, Action)[]
        {
            ("Wireless", mode == TransferMode.Wireless, () => Go(page, TransferMode.Wireless)),
            ("Cable", mode == TransferMode.Cable, () => Go(page, TransferMode.Cable))
        });
        var controls = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty, WrapContents = false
        };
        connection.Margin = new Padding(0, 0, 12, 0);
        controls.Controls.Add(connection);
        controls.Controls.Add(Segments("Direction", new (string, bool, Action)[]
        {
            ("Share", send, () => Go(Page.Send)),
            ("Receive", !send, () => Go(Page.Receive))
        }));
        // The selectors are disabled while `Run` holds an operation, because changing page or mode
        // mid-operation would move the user to a different `notices` key.
        controls.Enabled = operation == null;
        Add(panel, controls, 19);

        // In wireless mode without wireless access, the account card replaces the send or receive
        // card, whichever direction is chosen.
        Control cards = mode == TransferMode.Wireless && !account.CanUseWireless
            ? WirelessAccountRequiredCard()
            : send ? SendCard() : ReceiveCard();
        var details = Stack();
        Add(details, cards, 13);
        if (send && selection.Count > 0)
            Add(details, FilesCard("Selected files", selection, copy: true), 13);
        if (!send && received.Count > 0)
            Add(details, FilesCard("Received files", received, copy: true), 13);
        // `prepared` holds the packages produced by `BeginSend`, so they are listed only when
        // sending in cable mode.
        if (send && mode == TransferMode.Cable && prepared.Count > 0)
            Add(details, FilesCard("Encrypted packages", prepared, copy: false), 13);

        var guide = new RoundStack(13, DesktopPalette.GuidancePaper, Color.Transparent).SingleColumn();
        guide.Padding = new Padding(14);
        if (mode == TransferMode.Cable)
        {
            Add(guide, IconLabel("Use an iPhone cable", "cable", DesktopPalette.Blue), 10);
            Add(guide, LabelText("Connect your unlocked iPhone with a data cable and tap Trust if asked.",
                smallFont, DesktopPalette.Muted), 10);
            Add(guide, LabelText("In Apple Devices, select iPhone → Files → Bellalia.",
                smallFont, DesktopPalette.Muted), 10);
            Add(guide, LabelText(send
                ? "Choose Add File to copy the encrypted packages. Open Bellalia on your iPhone and import them."
                : "Select the encrypted packages prepared on your iPhone and choose Save. Then open them here.",
                smallFont, DesktopPalette.Muted), 10);
            Add(guide, Link("Get Apple Devices", OpenAppleDevices));
        }
        else
        {
            Add(guide, IconLabel("Wireless transfer", "wifi", DesktopPalette.Blue), 9);
            Add(guide, LabelText("Connect both devices to the same Wi-Fi. Either device can send after pairing.",
                smallFont, DesktopPalette.Muted), 9);
            Add(guide, LabelText(app.UsesLocalWireless
                    ? "New files appear automatically while receiving is on, even with this window closed."
                    : "The receiver can then check for files and open or save them.",
                smallFont, DesktopPalette.Muted));
        }
        // The last argument is 190 for cable mode and 160 for wireless.
        Add(panel, TwoColumns(details, guide, mode == TransferMode.Cable ? 190 : 160));
        return panel;
    }

    /// <summary>
    /// The title changes with `account.Linked`, but the button always leads to the Account page.
    /// </summary>
    private Control WirelessAccountRequiredCard()
    {
        return Card(account.Linked ? "Verify your account link" : "Link your account for Wi-Fi",
            "A linked Free account includes one Wi-Fi transfer up to 1 GB. Cable transfers are available.",
            Button("Account and plan", () => Go(Page.Account)));
    }

    /// <summary>
    /// When `code` is null, no copy button or QR image is shown, even if `showQr` is on. The QR
    /// button only flips `showQr` and returns a completed task.
    /// </summary>
    private Control DirectWirelessPairing(string? code)
    {
        var input = PairingInput();
        var approve = AsyncButton("Pair with code", BeginWirelessPairing);
        approve.Enabled = operation == null;
        var qr = AsyncButton(showQr ? "Hide my QR" : "Show my QR", () => { showQr = !showQr; return Task.CompletedTask; });
        qr.Enabled = operation == null;
        var copy = showQr && code != null ? Button("Copy my code", () => CopyValue(code)) : null;
        return Card("QR and pairing codes", "Paste a pairing code or scan a QR code on the other device.",
            input, Actions(approve, qr, copy), showQr && code != null ? PairingQr(code) : null);
    }

    /// <summary>
    /// Shows a PIN prompt on the UI thread and waits for its answer. The result is null when the
    /// prompt can't be shown or is dismissed, and an `OperationCanceledException` is thrown when
    /// `cancellation` fires while waiting.
    /// </summary>
    private async Task<string?> RequestPin(PinPrompt prompt, CancellationToken cancellation)
    {
        // If `PostToWindow` reports failure, nothing was queued, so null is returned at once
        // instead of waiting on an answer that would never come.
        if (!PostToWindow(() =>
        {
            // Prompts are refused while the window is hidden or minimized, or when no PIN pairing
            // is in progress. This is because `RunPin` sets `pinPairing` only for the duration of
            // a pairing.
            if (cancellation.IsCancellationRequested || !Visible ||
                WindowState == FormWindowState.Minimized || !pinPairing || !account.CanUseWireless)
            {
                // `TrySetResult` completes the waiting task with null without throwing if the
                // prompt was already answered.
                prompt.Answer.TrySetResult(null);
                return;
            }
            pinPrompt = prompt;
            Render();
        }))
            return null;
        // A prompt that shows a PIN is cleared only if cancellation fires. One without a PIN is
        // cleared in the `finally` block as soon as it is answered.
        if (prompt.Pin != null)
        {
            cancellation.Register(() => ClearPinPrompt(prompt));
            return await prompt.Answer.Task.WaitAsync(cancellation).ConfigureAwait(false);
        }
        try
        {
            return await prompt.Answer.Task.WaitAsync(cancellation).ConfigureAwait(false);
        }
        finally { ClearPinPrompt(prompt); }
    }

    /// <summary>
    /// The reference check stops a late clear for an old prompt from removing a newer one. The
    /// notice tells the user what happens next, depending on whether the prompt carried a PIN.
    /// </summary>
    private void ClearPinPrompt(PinPrompt prompt)
    {
        PostToWindow(() =>
        {
            if (pinPrompt != prompt)
                return;
            pinPrompt = null;
            SetNotice(prompt.Pin == null
                ? "Checking the code…"
                : "On the other device, choose this PC under Nearby devices.");
            Render();
        });
    }

    /// <summary>
    /// Hosting side of PIN pairing. It creates a wireless invite only if none exists yet, then arms
    /// nearby PIN pairing. A PIN is approved only when `RequestPin` returns exactly "approve", so a
    /// null answer counts as a refusal.
    /// </summary>
    private Task BeginHostPin() => RunPin(null, async cancellation =>
    {
        EnsureWirelessAccess();
        if (app.LastInvite(TransferMode.Wireless) == null)
            await app.CreateInvite(TransferMode.Wireless, cancellation);
        SetNotice("On the other device, select this PC under Nearby devices.");
        Render();
        await app.ArmNearbyPin(async (pin, token) =>
            await RequestPin(new PinPrompt(pin, 0), token).ConfigureAwait(false) == "approve", cancellation);
    });

    /// <summary>
    /// Joining side: connects to the chosen nearby peer, and its name is shown as `pairingDevice`
    /// during pairing.
    /// </summary>
    private Task BeginNearbyPin(NearbyPeer device) =>
        RunPin(device.Name, cancellation => ConnectPeerAsync(device, cancellation));

    /// <summary>
    /// Returns silently if wireless isn't allowed or another operation or transfer is active. The
    /// pairing state is set before `Run` so that `RequestPin` accepts prompts during the attempt.
    /// </summary>
    private async Task RunPin(string? device, Func<CancellationToken, Task> connect)
    {
        if (!account.CanUseWireless || operation != null || activeTransfer != null)
            return;
        pinPairing = true;
        pinDeadline = DateTime.UtcNow + NearbyPin.Lifetime;
        pairingDevice = device;
        try
        {
            await Run(async (_, cancellation) =>
            {
                // The linked source cancels `connect` after `NearbyPin.Lifetime` even if the user
                // doesn't cancel. `Run` then reports a timeout, because its own token was never
                // cancelled.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                deadline.CancelAfter(NearbyPin.Lifetime);
                await connect(deadline.Token);
                // Wireless access is checked again after connecting. If it was lost meanwhile, the
                // fresh connection is closed and `EnsureWirelessAccess` throws.
                if (!account.CanUseWireless)
                {
                    await app.DisconnectWireless(cancellation);
                    EnsureWirelessAccess();
                }
                wirelessDevice = device;
                showQr = false;
                return "Connected over Wi-Fi.";
            });
        }
        finally
        {
            pinPairing = false;
            pairingDevice = null;
            pinPrompt = null;
            pinDeadline = null;
            if (!closing && !IsDisposed) Render();
        }
    }

    /// <summary>
    /// Text is written back to `sendCode` on every change, so a pasted code survives `Render`
    /// rebuilding this control. The length is capped at 200 characters.
    /// </summary>
    private TextBox PairingInput()
    {
        var input = new TextBox
        {
            Text = sendCode,
            MaxLength = 200,
            PlaceholderText = "Paste the receiver’s pairing code or QR link",
            AccessibleName = "Receiver pairing code or link",
            Font = bodyFont,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 2, 0, 10),
            Enabled = operation == null
        };
        input.TextChanged += (_, _) => sendCode = input.Text;
        return input;
    }

    /// <summary>
    /// If the dialog is dismissed, the current selection is kept. A new selection drops the stored
    /// notice for this page and mode, so an outdated status disappears.
    /// </summary>
    private Button ChooseFilesButton()
    {
        var choose = Button(selection.Count > 0 ? "Change selected files…" : "Choose files…", () =>
        {
            using var dialog = new OpenFileDialog { Title = "Choose files to send", Multiselect = true, CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            selection = dialog.FileNames.Select(TransferFile.FromPath).ToArray();
            notices.Remove((page, mode));
            Render();
        });
        choose.Enabled = operation == null;
        return choose;
    }

    private Control SendCard()
    {
        // A link button replaces the send button only in wireless mode, for an unlinked account
        // whose allowance state is `LinkRequired`.
        var needsLink = mode == TransferMode.Wireless &&
                        account is { Linked: false, Allowance: { State: DesktopAllowance.ViewState.LinkRequired } };
        var send = needsLink
            ? Button("Link account to send", () => Go(Page.Account), primary: true)
            : AsyncButton(mode == TransferMode.Cable ? "Prepare packages" : "Send encrypted files", BeginSend, primary: true);
        send.Enabled = operation == null;
        return Card("Pair with the receiver", "Ask the other device to open Receive and create a code.",
            PairingInput(), Actions(ChooseFilesButton(), send), Status(),
            prepared.Count > 0 && mode == TransferMode.Cable ? Button("Show packages in Explorer", ShowPackages) : null);
    }

    /// <summary>
    /// `sendCode` is copied before `Run` because the text box can change it while connecting. The
    /// code, nearby selection and QR toggle are cleared only when the connection succeeds, because
    /// an exception skips those lines.
    /// </summary>
    private async Task BeginWirelessPairing()
    {
        if (!account.CanUseWireless)
            return;
        var code = sendCode;
        await Run(async (_, cancellation) =>
        {
            SetNotice("Connecting to the receiver…");
            EnsureWirelessAccess();
            await app.ConnectWireless(code, cancellation);
            if (!account.CanUseWireless)
            {
                await app.DisconnectWireless(cancellation);
                EnsureWirelessAccess();
            }
            sendCode = "";
            selectedNearby = null;
            showQr = false;
            return "Connected over Wi-Fi.";
        });
    }

    /// <summary>
    /// Disconnecting also goes through `Run`, so it is blocked during another operation and reports
    /// its result as a notice.
    /// </summary>
    private Task DisconnectWireless() => Run(async (_, cancellation) =>
    {
        await app.DisconnectWireless(cancellation);
        return "Disconnected.";
    });

    /// <summary>
    /// Wireless mode prefers `app.PairedWirelessCode` and falls back to the typed `sendCode`. Cable
    /// mode always uses `sendCode`.
    /// </summary>
    private async Task BeginSend()
    {
        if (mode == TransferMode.Wireless && !account.CanUseWireless)
            return;
        var linked = mode == TransferMode.Wireless ? app.PairedWirelessCode : null;
        var code = linked ?? sendCode;
        // The selection is captured up front so the files sent and later remembered are the same
        // list, even if `selection` is replaced.
        var files = selection;
        try
        {
            // Only `InvalidDataException` is turned into an error notice here, for example a
            // wireless-mode send with a cable code. The checks run before `Run`, so no operation
            // starts.
            if (PairingCode.Parse(code).Mode != mode)
                throw new InvalidDataException("Choose the connection that matches the receiver’s code.");
            if (files.Count == 0)
                throw new InvalidDataException("Choose files to send.");
        }
        catch (InvalidDataException error)
        {
            SetNotice(error.Message, error: true);
            return;
        }
        await Run(async (progress, cancellation) =>
        {
            Guid? reservation = null;
            var delivered = false;
            try
            {
                // The callback, given a byte count, re-checks access and reserves allowance. A
                // null reservation is accepted only when an active plan title exists; otherwise it
                // throws `AllowanceException(AllowanceError.Unavailable)`.
                prepared = await app.Send(code, files, progress, cancellation, async bytes =>
                {
                    EnsureWirelessAccess();
                    SetNotice("Checking wireless allowance…");
                    reservation = await account.Allowance.Reserve(bytes, cancellation);
                    EnsureWirelessAccess();
                    if (reservation == null && account.ActivePlanTitle == null)
                        throw new AllowanceException(AllowanceError.Unavailable);
                    SetNotice("");
                });
                delivered = true;
            }
            finally
            {
                // A reservation is always finished, with `delivered` true only when `app.Send`
                // returned without throwing. A failed or cancelled send therefore finishes it as
                // not delivered.
                if (reservation is Guid id)
                    account.Allowance.Finish(id, delivered);
            }
            // Cable mode keeps the selection and only prepares packages, while a wireless send
            // clears the selection after success.
            if (mode == TransferMode.Cable)
            {
                Remember("Package prepared", prepared);
                return "Packages are ready. Copy them to your iPhone with Apple Devices.";
            }
            Remember("Sent", files);
            selection = [];
            selectedNearby = null;
            return "Sent. The receiver verifies the files before saving them.";
        }, new ActiveTransfer(files, automatic: false));
    }

    /// <summary>
    /// Turns a missing wireless permission into an `AllowanceException` with `LinkRequired`, so
    /// code inside `Run` can abort with one call.
    /// </summary>
    private void EnsureWirelessAccess()
    {
        if (!account.CanUseWireless)
            throw new AllowanceException(AllowanceError.LinkRequired);
    }

    /// <summary>
    /// Uses the last invite for the current mode. The copy, link and receive buttons exist only
    /// once a code exists, and the create button is primary only while there is none.
    /// </summary>
    private Control ReceiveCard()
    {
        var code = app.LastInvite(mode);
        var create = AsyncButton(code == null ? "Create pairing code" : "Create new code",
            () => Run(async (_, cancellation) =>
            {
                if (mode == TransferMode.Wireless)
                    EnsureWirelessAccess();
                await app.CreateInvite(mode, cancellation);
                return mode == TransferMode.Cable
                    ? "Pairing code created. Give it to the sending device."
                    : "Pairing code created. Keep Bellalia open while the sender transfers files.";
            }), primary: code == null);
        create.Enabled = operation == null;
        var value = new TextBox { Text = code ?? "", ReadOnly = true, Dock = DockStyle.Top, Font = smallFont,
            AccessibleName = "Your pairing code", Margin = new Padding(0, 2, 0, 8), Visible = code != null };
        var copy = code == null ? null : Button("Copy code", () =>
        {
            // `Clipboard.SetText` throws `ExternalException` when another process holds the
            // clipboard, so the user is asked to retry instead of the error escaping.
            try { Clipboard.SetText(code); SetNotice("Pairing code copied."); }
            catch (ExternalException) { SetNotice("The clipboard is busy. Try Copy code again.", error: true); }
        });
        if (copy != null)
            copy.Enabled = operation == null;
        var link = code == null ? null : Button("Copy pairing link", () =>
        {
            try { Clipboard.SetText(PairingCode.PairingLink(code)); SetNotice("Pairing link copied. Share it privately."); }
            catch (ExternalException) { SetNotice("The clipboard is busy. Try Copy pairing link again.", error: true); }
        });
        if (link != null)
            link.Enabled = operation == null;
        var receive = code == null ? null : AsyncButton(mode == TransferMode.Cable ? "Choose packages…" : "Check for files",
            () => BeginReceive(code), primary: true);
        if (receive != null)
            receive.Enabled = operation == null;
        return Card("Pair the sending device", "Share this private code with the person sending you files.",
            code == null ? null : PairingQr(code), value, Actions(create, copy, link), receive, Status());
    }

    /// <summary>
    /// The QR encodes the pairing link rather than the raw code, at error-correction level M, four
    /// pixels per module with quiet zones.
    /// </summary>
    private static PictureBox PairingQr(string code)
    {
        using var encoded = new PngByteQRCode(QRCodeGenerator.GenerateQrCode(PairingCode.PairingLink(code),
            QRCodeGenerator.ECCLevel.M));
        using var stream = new MemoryStream(encoded.GetGraphic(4, drawQuietZones: true));
        using var source = Image.FromStream(stream);
        // The image is copied into a new `Bitmap` because a GDI+ image loaded from a stream
        // depends on that stream, which is disposed here. The copy is disposed together with the
        // `PictureBox`.
        var image = new Bitmap(source);
        var link = new PictureBox
        {
            Image = image, Height = image.Height, SizeMode = PictureBoxSizeMode.CenterImage,
            AccessibleName = "Pairing QR code. Scan with your phone’s camera to open or install Bellalia."
        };
        link.Disposed += (_, _) => image.Dispose();
        return link;
    }

    /// <summary>
    /// In cable mode, `.bellalia` packages are picked first, and cancelling the picker returns
    /// before any operation starts. Wireless mode passes an empty package list and lets
    /// `app.ReceiveWireless` fetch files.
    /// </summary>
    private async Task BeginReceive(string code)
    {
        IReadOnlyList<TransferFile> packages = [];
        if (mode == TransferMode.Cable)
        {
            using var picker = new OpenFileDialog
            {
                Title = "Open packages copied from Apple Devices",
                Filter = "Bellalia transfer package (*.bellalia)|*.bellalia",
                CheckFileExists = true,
                Multiselect = true
            };
            if (picker.ShowDialog(this) != DialogResult.OK)
                return;
            packages = picker.FileNames.Select(TransferFile.FromPath).ToArray();
        }
        await Run(async (progress, cancellation) =>
        {
            var received = mode == TransferMode.Cable
                ? await app.ReceiveCable(code, packages, progress, cancellation)
                : await app.ReceiveWireless(code, progress, cancellation);
            RememberReceived(received);
            // For example, 3 received files give "3 files are ready to open or save.", and 0 asks
            // the user to check again later.
            return received.Count switch
            {
                0 => "No completed transfers yet. Check again after the sender finishes.",
                1 => "One file is ready to open or save.",
                _ => $"{received.Count} files are ready to open or save."
            };
        }, new ActiveTransfer(Array.Empty<TransferFile>(), false));
    }

    /// <summary>
    /// Builds the status area and stores its label in `feedback`, so `SetNotice` and the `Run`
    /// timer can change the text without a full render.
    /// </summary>
    private Control Status()
    {
        var stack = Stack();
        // Red text comes only from a failed `activeTransfer`. The error flag passed to `SetNotice`
        // isn't stored, so it is lost on the next render.
        feedback = LabelText(notices.GetValueOrDefault((page, mode), ""), smallFont, activeTransfer?.Failed == true ? Error : DesktopPalette.Muted);
        feedback.Visible = !string.IsNullOrWhiteSpace(feedback.Text);
        feedback.AccessibleName = "Transfer status";
        feedback.AccessibleRole = AccessibleRole.StaticText;
        Add(stack, feedback);
        if (operation != null)
        {
            // Automatic transfers get no cancel button.
            if (activeTransfer?.Automatic == true)
                return stack;
            var cancel = Button(activeTransfer == null ? "Cancel" : "Cancel transfer", () => { });
            // The click handler is attached after creation so it can disable its own button.
            // Cancelling the token makes `Run` report the cancelled message.
            cancel.Click += (_, _) =>
            {
                cancel.Enabled = false;
                SetNotice("Cancelling…");
                operation?.Cancel();
            };
            Add(stack, Actions(cancel));
        }
        else if (activeTransfer != null)
        {
            // The back button is non-primary only after a successful cable send, where the
            // Explorer button is the primary action.
            var done = Button(OnWirelessConnection
                    ? "Back to connection"
                    : page == Page.Send ? "Back to Share" : "Back to Receive", ReturnToTransfer,
                activeTransfer.Failed || mode != TransferMode.Cable || page != Page.Send);
            var packages = !activeTransfer.Failed && page == Page.Send &&
                           mode == TransferMode.Cable && prepared.Count > 0
                ? Button("Show packages in Explorer", ShowPackages, true)
                : null;
            Add(stack, Actions(packages, done));
        }
        return stack;
    }

    /// <summary>
    /// Single gate for every long action: it returns at once if an operation or transfer is already
    /// active. It runs `step`, stores its returned string as the notice, and turns the expected
    /// failures into notices.
    /// </summary>
    private async Task Run(
        Func<IProgress<TransferProgressSnapshot>, CancellationToken, Task<string>> step,
        ActiveTransfer? transfer = null)
    {
        if (operation != null || activeTransfer != null)
            return;
        using var cancellation = new CancellationTokenSource();
        using var refresh = new System.Windows.Forms.Timer { Interval = 75 };
        operation = cancellation;
        activeTransfer = transfer;
        // The key is captured at the start, so the final message lands on the page and mode that
        // started the operation, even if the user navigates away.
        var key = (page, mode);
        notices[key] = transfer == null
            ? mode == TransferMode.Cable ? "Creating pairing code…" : "Preparing connection…"
            : transfer.Automatic ? "Verifying received files…"
                : page == Page.Send ? "Starting…" : "Checking for files…";
        Render();
        var progress = new LatestProgress();
        // Every 75 ms the timer pushes the latest progress snapshot into `progressPanel`. Once
        // files appear, it clears the placeholder "Starting…" style notice.
        refresh.Tick += (_, _) =>
        {
            var snapshot = progress.Value;
            if (snapshot == null || progressPanel == null || progressPanel.IsDisposed)
                return;
            if (snapshot.Files.Count > 0 && feedback?.Text is "Starting…" or "Checking for files…" or "Verifying received files…")
                SetNotice("");
            // `transfer!` holds because the timer is started only when `transfer` is not null.
            progressPanel.ShowProgress(snapshot, transfer!.Elapsed, running: true);
        };
        if (transfer != null)
            refresh.Start();
        try
        {
            notices[key] = await step(progress, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            if (transfer != null)
                transfer.Failed = true;
            // A cancelled token means the user cancelled. Cancellation without it, for example
            // from the `NearbyPin.Lifetime` deadline in `RunPin`, is reported as a timeout.
            notices[key] = cancellation.IsCancellationRequested
                ? transfer == null ? "Cancelled." : "Transfer cancelled."
                : "The connection timed out. Keep Bellalia open on both devices and retry.";
        }
        catch (HttpRequestException)
        {
            if (transfer != null)
                transfer.Failed = true;
            notices[key] = "Couldn’t reach the receiver. Check your connection, then retry.";
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException or System.Security.Cryptography.CryptographicException)
        {
            if (transfer != null)
                transfer.Failed = true;
            notices[key] = error.Message;
        }
        finally
        {
            // The last snapshot is kept on the transfer for the status view after completion.
            // `operation` is cleared before the render so the buttons are enabled again.
            refresh.Stop();
            if (transfer != null)
                transfer.Progress = progress.Value;
            operation = null;
            if (!IsDisposed && !closing)
                Render();
        }
    }

    /// <summary>
    /// Stores the message under the current page and mode, and updates the live label if one
    /// exists. An empty message hides the label.
    /// </summary>
    private void SetNotice(string message, bool error = false)
    {
        notices[(page, mode)] = message;
        if (feedback == null || feedback.IsDisposed)
            return;
        feedback.Text = message;
        feedback.ForeColor = error ? Error : DesktopPalette.Muted;
        feedback.Visible = message.Length > 0;
        feedback.AccessibleDescription = message;
    }
}
