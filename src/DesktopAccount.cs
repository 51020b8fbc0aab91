/*
 * Keeps this desktop app linked to an account service. It asks for a linking code, polls until the
 * service reports the code as linked, then saves the device secret encrypted with Windows DPAPI
 * and passes it to the allowance object. Start requests a code, Refresh throttles its own status
 * checks, and Unlink ends the link. A shared busy flag makes a call that arrives while another is
 * running return without doing anything. The final Changed event of each call is skipped when its
 * token was cancelled.
 */
using System.Security.Cryptography;
using System.Text;

namespace Bellalia;

internal sealed class DesktopAccount
{
    // BELLALIA_ACCOUNT_API points the account service elsewhere, such as the stand-in in stubs/.
    private readonly DesktopAccountApi api = new(DesktopAccountApi.SandboxConfigured,
        Environment.GetEnvironmentVariable("BELLALIA_ACCOUNT_API") is { Length: > 0 } endpoint ? new Uri(endpoint) : null);
    /// <summary>
    /// The file name carries the environment name, so each environment keeps its own secret file.
    /// </summary>
    private readonly string credentialFile;
    /// <summary>
    /// Non-null means linked. It is set only from disk or after the service reports "linked".
    /// </summary>
    private string? storedSecret;
    /// <summary>
    /// Earliest time a non-forced Refresh may query again. MinValue makes the next check immediate.
    /// </summary>
    private DateTimeOffset refreshAfter = DateTimeOffset.MinValue;
    private DesktopAccountApi.Entitlement? entitlement;
    /// <summary>
    /// A plain field, not a lock. It keeps Start, Refresh and Unlink from overlapping.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Last plan title that was announced, compared to decide whether to raise Changed.
    /// </summary>
    private string? planTitle;
    /// <summary>
    /// Set only by a "linked" status in this run, so a secret read from disk starts unconfirmed.
    /// </summary>
    private bool confirmed;

    public DesktopAllowance Allowance { get; }
    public DesktopAccountApi.Link? PendingLink { get; private set; }
    public string? ActivePlanTitle => entitlement?.ActiveTitle(DateTimeOffset.UtcNow);
    public bool Linked => storedSecret != null;
    /// <summary>
    /// Wi-Fi needs a linked account that the service has confirmed (an active paid plan comes only
    /// with that confirmation) or whose allowance is known, unless the allowance says the link is
    /// required.
    /// </summary>
    public bool CanUseWireless => Linked && Allowance.State != DesktopAllowance.ViewState.LinkRequired &&
        (confirmed || Allowance.State == DesktopAllowance.ViewState.Available);
    /// <summary>The web page where the pending code is confirmed, while it is still valid.</summary>
    public Uri? SignInUrl => PendingLink is { } link ? api.BrowserSignInUrl(link) : null;
    public string? CurrentPlanTitle => Linked ? ActivePlanTitle ?? Allowance.Balance?.Title : null;
    /// <summary>
    /// Turns false only when saving the secret fails. The link then lasts only for this run.
    /// </summary>
    public bool CredentialRemembered { get; private set; } = true;
    public bool IsSandbox => api.EnvironmentName == "Sandbox";
    public string? Notice { get; private set; }
    public bool CreatingCode { get; private set; }

    public event Action? Changed;

    public DesktopAccount()
    {
        // For example, an environment named "Sandbox" gives
        // LocalApplicationData\Bellalia\Account\Sandbox.dpapi.
        credentialFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bellalia", "Account", api.EnvironmentName + ".dpapi");
        storedSecret = ReadCredential();
        // The allowance keeps its data in the same folder and receives the secret, which may be
        // null.
        Allowance = new DesktopAllowance(api, Path.GetDirectoryName(credentialFile));
        Allowance.SetCredential(storedSecret);
    }

    public async Task Start(CancellationToken cancellation)
    {
        if (busy || Linked || PendingLink != null) return;
        busy = true;
        CreatingCode = true;
        Notice = null;
        // Raised before the await so listeners can show CreatingCode.
        Changed?.Invoke();
        try
        {
            PendingLink = await api.Start(cancellation);
            // Lets the next Refresh poll the new code at once.
            refreshAfter = DateTimeOffset.MinValue;
            Notice = null;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception error) when (NetworkFailure(error))
        {
            Notice = "Couldn’t create a linking code. Try again.";
        }
        finally
        {
            busy = false;
            CreatingCode = false;
        }
        // If the caller's token was cancelled, Start leaves quietly. Any other
        // OperationCanceledException is handled as a network failure.
        if (!cancellation.IsCancellationRequested) Changed?.Invoke();
    }

    public async Task Refresh(CancellationToken cancellation, bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // Re-evaluated on every call, even while busy, so a plan whose time has run out drops from
        // display without a network call.
        var shownPlan = entitlement?.ActiveTitle(now);
        if (shownPlan != planTitle)
        {
            planTitle = shownPlan;
            Changed?.Invoke();
        }
        if (busy) return;
        var pendingLink = PendingLink;
        // Expiry is in Unix milliseconds. With no pending link the lifted comparison is false.
        if (pendingLink?.ExpiresAtMs <= now.ToUnixTimeMilliseconds())
        {
            PendingLink = null;
            Notice = "That code expired. Generate a new one to try again.";
            Changed?.Invoke();
            return;
        }
        // Polls with the stored secret once linked, otherwise with the pending code's secret.
        var secret = storedSecret ?? PendingLink?.DeviceSecret;
        // force skips only the time throttle, not the busy check or a missing secret.
        if (secret == null || !force && now < refreshAfter) return;

        busy = true;
        // Waiting for a code polls every 3 seconds and a linked device every 45. A check at time t
        // while unlinked blocks the next until t+3s.
        refreshAfter = now.AddSeconds(Linked ? 45 : 3);
        // Snapshots used after the call to raise Changed only when something visible differs.
        var noticeBeforeRefresh = Notice;
        var wasLinked = Linked;
        var wasConfirmed = confirmed;
        var previousLink = PendingLink;
        try
        {
            var status = await api.GetStatus(secret, cancellation);
            if (status.State == "linked")
            {
                // On the first "linked" status the pending secret becomes the stored one and is
                // saved. A failed save keeps the link in memory.
                if (!Linked)
                {
                    storedSecret = secret;
                    Allowance.SetCredential(secret);
                    CredentialRemembered = RememberCredential(secret);
                    PendingLink = null;
                }
                entitlement = status.Entitlement;
                confirmed = true;
                Notice = null;
            }
            else if (Linked)
            {
                // The secret is kept, so CanUseWireless then depends on the allowance state alone.
                entitlement = null;
                confirmed = false;
                Notice = "Couldn’t verify this link. Try again.";
            }
            else
            {
                // The code is still waiting, which is not an error.
                Notice = null;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (DesktopAccountApi.InvalidLinkException)
        {
            // The service rejected the secret, so the stored credential and any pending code are
            // dropped.
            Clear("This link ended. Generate a new code to link again.");
        }
        catch (Exception error) when (NetworkFailure(error))
        {
            Notice = "Couldn’t check your plan. Try again.";
        }
        finally
        {
            busy = false;
        }
        var shownPlanTitle = entitlement?.ActiveTitle(DateTimeOffset.UtcNow);
        var changed = shownPlanTitle != planTitle || noticeBeforeRefresh != Notice
                      || wasLinked != Linked || wasConfirmed != confirmed || previousLink != PendingLink;
        planTitle = shownPlanTitle;
        if (!cancellation.IsCancellationRequested && changed) Changed?.Invoke();
    }

    public async Task Unlink(CancellationToken cancellation)
    {
        var secret = storedSecret ?? PendingLink?.DeviceSecret;
        if (busy || secret == null) return;
        busy = true;
        try
        {
            // An AllowanceException here stops before the service call and leaves the link in
            // place, with its message as Notice.
            await Allowance.PrepareToUnlink(cancellation);
            await api.Unlink(secret, cancellation);
            // An InvalidLinkException also clears, since the service no longer accepts this link.
            Clear(null);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (DesktopAccountApi.InvalidLinkException) { Clear(null); }
        catch (AllowanceException error) { Notice = error.Message; }
        catch (Exception error) when (NetworkFailure(error)) { Notice = "Couldn’t end this link. Try again."; }
        finally
        {
            busy = false;
        }
        if (!cancellation.IsCancellationRequested) Changed?.Invoke();
    }

    /// <summary>
    /// Exceptions outside these types propagate to the caller after finally resets busy.
    /// </summary>
    private static bool NetworkFailure(Exception error) => error is HttpRequestException or OperationCanceledException
        or System.Text.Json.JsonException or IOException;

    private void Clear(string? message)
    {
        // A failed delete is ignored, and the in-memory state is cleared regardless.
        try { File.Delete(credentialFile); }
        catch (Exception error) when (CredentialFailure(error)) { }
        storedSecret = null;
        Allowance.SetCredential(null);
        entitlement = null;
        confirmed = false;
        planTitle = null;
        PendingLink = null;
        CredentialRemembered = true;
        Notice = message;
    }

    private string? ReadCredential()
    {
        try
        {
            // CurrentUser scope ties decryption to the same Windows user. A missing file or failed
            // decryption means unlinked.
            var secret = ProtectedData.Unprotect(File.ReadAllBytes(credentialFile), null,
                DataProtectionScope.CurrentUser);
            // The decrypted bytes are zeroed, though the returned string stays in memory.
            try { return Encoding.UTF8.GetString(secret); }
            finally { CryptographicOperations.ZeroMemory(secret); }
        }
        catch (Exception error) when (CredentialFailure(error)) { return null; }
    }

    private bool RememberCredential(string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        var temporaryFile = credentialFile + ".tmp";
        try
        {
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(credentialFile)!);
            File.WriteAllBytes(temporaryFile, protectedBytes);
            // Writing to a temporary file and then moving it replaces the old file as a whole
            // instead of leaving it half-written.
            File.Move(temporaryFile, credentialFile, true);
            return true;
        }
        catch (Exception error) when (CredentialFailure(error))
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            // After a successful move there is no temporary file left, and File.Delete does not
            // throw for a missing file.
            try { File.Delete(temporaryFile); }
            catch (Exception error) when (CredentialFailure(error)) { }
        }
    }

    /// <summary>
    /// PlatformNotSupportedException is included, so a platform without DPAPI is handled like any
    /// other credential failure.
    /// </summary>
    private static bool CredentialFailure(Exception error) =>
        error is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException;
}
