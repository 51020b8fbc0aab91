/*
 * Tracks a desktop client's wireless data allowance against a remote account service and keeps a
 * local journal of reservations so they can be settled later. DesktopAllowance calls api.Allowance
 * with the "status", "reserve" and "settle" actions, and each applied result goes through Show,
 * which updates State and Balance and raises Changed. Reserve journals a receipt before asking the
 * service, Finish marks it completed or not, and Flush settles this credential's receipts that are
 * not in use. The journal also remembers whether the feature was seen enabled, which decides how
 * Legacy errors are read. Results that arrive after the credential or revision changed are
 * dropped.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bellalia;

sealed record WirelessAllowance(
    string Plan,
    long? RemainingBytes,
    long? LimitBytes,
    int? RemainingTransfers,
    DateTimeOffset? ResetsAt,
    bool StarterAvailable,
    int RewardCredits)
{
    public string Title => Plan switch
    {
        "5gb" => "5 GB per day",
        "unlimited" => "Unlimited",
        _ => "Free",
    };

    /// <summary>
    /// Both the remaining and limit values are needed for the "of" form, for example "1.5 GB of 5
    /// GB left"; with only the remaining value it shows "1.5 GB left".
    /// </summary>
    public string Balance => Plan == "unlimited"
        ? "Unlimited wireless data"
        : RemainingBytes is { } remaining && LimitBytes is { } limit
        ? FormatBytes(remaining) + " of " + FormatBytes(limit) + " left"
        : RemainingBytes is { } bytes ? FormatBytes(bytes) + " left" : "A daily data balance is unavailable.";

    public string? Slots => RemainingTransfers is { } remaining
        ? remaining == 1 ? "1 transfer left" : $"{remaining} transfers left"
        : null;

    /// <summary>
    /// Uses decimal units with up to two decimals, so 1_500_000 gives "1.5 MB" and 999 gives "999
    /// B".
    /// </summary>
    static string FormatBytes(long bytes)
    {
        if (bytes >= 1_000_000_000) return (bytes / 1e9).ToString("0.##") + " GB";
        if (bytes >= 1_000_000) return (bytes / 1e6).ToString("0.##") + " MB";
        if (bytes >= 1_000) return (bytes / 1e3).ToString("0.##") + " KB";
        return bytes + " B";
    }
}

enum AllowanceError
{
    Disabled, Legacy, Unavailable, LinkRequired, Limit, SettlementPending, ReservationEnded,
    SubscriptionRequired, Rejected,
}

sealed class AllowanceException(AllowanceError reason)
    : IOException("Wireless allowance is unavailable.")
{
    public AllowanceError Reason { get; } = reason;
}

sealed class DesktopAllowance
{
    public enum ViewState { Loading, Disabled, LinkRequired, Available, Unavailable }

    /// <summary>
    /// Owner is a SHA-256 hex digest of the credential, which ties receipts to an account without
    /// writing the credential into the journal.
    /// </summary>
    sealed record Receipt(Guid Id, string Owner, DateTimeOffset Created, bool Completed);
    sealed record Journal(bool RolloutSeen, List<Receipt> Receipts);

    readonly DesktopAccountApi api;
    readonly string journalPath;
    readonly List<Receipt> receipts;
    /// <summary>
    /// Ids of reservations still in use by a transfer; Flush neither settles nor purges them.
    /// </summary>
    readonly HashSet<Guid> active = [];
    string? secret;
    bool rolloutSeen;
    bool refreshing;
    bool settling;
    /// <summary>
    /// Bumped after each successful reserve or settle so that a status request started earlier
    /// cannot overwrite the newer balance.
    /// </summary>
    int revision;
    DateTimeOffset nextStatus = DateTimeOffset.MinValue;
    DateTimeOffset nextSettlement = DateTimeOffset.MinValue;

    public ViewState State { get; private set; }
    public WirelessAllowance? Balance { get; private set; }
    public event Action? Changed;

    public DesktopAllowance(DesktopAccountApi api, string directory)
    {
        this.api = api;
        // One journal per environment, so receipts from different environments never mix.
        journalPath = Path.Combine(directory, "allowance-" + api.EnvironmentName + ".json");
        Journal? journal = ReadJournal();
        rolloutSeen = journal?.RolloutSeen == true;
        receipts = journal?.Receipts ?? [];
    }

    public void SetCredential(string? credential)
    {
        if (secret == credential) return;
        secret = credential;
        // Clearing both timers makes the next Refresh and Flush contact the service at once for
        // the new credential.
        nextStatus = nextSettlement = DateTimeOffset.MinValue;
        Show(ViewState.Loading);
    }

    public async Task Refresh(CancellationToken cancellation, bool force = false)
    {
        // force skips only the timer; a refresh already in flight still wins.
        if (refreshing || (!force && DateTimeOffset.UtcNow < nextStatus)) return;
        refreshing = true;
        string? credential = secret;
        int statusRevision = revision;
        // Set before the await so that calls made meanwhile are throttled; success keeps 30
        // seconds, a failure shortens it to 15.
        nextStatus = DateTimeOffset.UtcNow.AddSeconds(30);
        try
        {
            WirelessAllowance status = await api.Allowance("status", new { credential }, cancellation);
            if (credential != secret || statusRevision != revision) return;
            MarkEnabled();
            // Without a credential the service call only proves the feature is on, so no balance
            // is shown.
            Show(credential is null ? ViewState.LinkRequired : ViewState.Available, credential is null ? null : status);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A cancellation that the caller did not request falls to the service-failure branch
            // instead.
            return;
        }
        catch (Exception error) when (IsServiceFailure(error))
        {
            if (credential != secret || statusRevision != revision) return;
            if (Disabled(error)) Show(ViewState.Disabled);
            else if (error is AllowanceException { Reason: AllowanceError.LinkRequired })
            {
                MarkEnabled();
                Show(ViewState.LinkRequired);
            }
            else Show(ViewState.Unavailable);
            nextStatus = DateTimeOffset.UtcNow.AddSeconds(15);
        }
        finally { refreshing = false; }
        // Stale or cancelled refreshes return earlier and skip settling.
        await Flush(cancellation);
    }

    public async Task<Guid?> Reserve(long bytes, CancellationToken cancellation)
    {
        string? credential = secret;
        // Until the feature has been seen enabled, or while no credential is set, a status probe
        // decides whether to reserve at all; a Legacy reply then counts as disabled.
        if (credential is null || !rolloutSeen)
        {
            try
            {
                WirelessAllowance status = await api.Allowance("status", new { credential }, cancellation);
                MarkEnabled();
                // Caught by the LinkRequired handler below, which updates the view and rethrows.
                if (credential is null) throw new AllowanceException(AllowanceError.LinkRequired);
                Show(ViewState.Available, status);
            }
            catch (AllowanceException error) when (Disabled(error))
            {
                Show(ViewState.Disabled);
                return null;
            }
            catch (AllowanceException error) when (error.Reason == AllowanceError.LinkRequired)
            {
                MarkEnabled();
                Show(ViewState.LinkRequired);
                throw;
            }
            catch (Exception error) when (IsServiceFailure(error))
            {
                cancellation.ThrowIfCancellationRequested();
                Show(ViewState.Unavailable);
                throw new AllowanceException(AllowanceError.Unavailable);
            }
        }
        // Guards against the credential changing during the probe.
        if (credential is null || credential != secret) throw new AllowanceException(AllowanceError.LinkRequired);

        Guid id = Guid.NewGuid();
        receipts.Add(new(id, Owner(credential), DateTimeOffset.UtcNow, false));
        // The receipt is written before the service reserves anything, so a crash after the
        // request still leaves a record to settle; if it cannot be written the reservation is not
        // attempted.
        if (!Persist())
        {
            receipts.RemoveAll(item => item.Id == id);
            throw new AllowanceException(AllowanceError.Unavailable);
        }
        active.Add(id);
        try
        {
            WirelessAllowance status = await api.Allowance("reserve",
                new { credential, id, bytes = Math.Max(1L, bytes) }, cancellation);
            MarkEnabled();
            revision++;
            Show(ViewState.Available, status);
            return id;
        }
        catch (AllowanceException error) when (Disabled(error))
        {
            Discard(id);
            Show(ViewState.Disabled);
            return null;
        }
        catch (AllowanceException error) when (error.Reason is
            AllowanceError.SubscriptionRequired or AllowanceError.LinkRequired or
            AllowanceError.Limit or AllowanceError.Rejected)
        {
            // These are definite refusals, so nothing was reserved and the receipt is dropped;
            // clearing nextStatus lets the next Refresh fetch a fresh balance.
            Discard(id);
            MarkEnabled();
            if (error.Reason == AllowanceError.LinkRequired) Show(ViewState.LinkRequired);
            nextStatus = DateTimeOffset.MinValue;
            throw;
        }
        catch (Exception error) when (IsServiceFailure(error))
        {
            // The outcome is unknown, so the receipt stays as not completed and Flush settles it
            // later.
            Finish(id, false);
            cancellation.ThrowIfCancellationRequested();
            Show(ViewState.Unavailable);
            throw new AllowanceException(AllowanceError.Unavailable);
        }
    }

    /// <summary>
    /// An unknown id only leaves the active set; otherwise the result is journaled and a settlement
    /// starts in the background without cancellation.
    /// </summary>
    public void Finish(Guid id, bool completed)
    {
        active.Remove(id);
        int index = receipts.FindIndex(item => item.Id == id);
        if (index < 0) return;
        receipts[index] = receipts[index] with { Completed = completed };
        Persist();
        nextSettlement = DateTimeOffset.MinValue;
        _ = Flush(CancellationToken.None);
    }

    public async Task PrepareToUnlink(CancellationToken cancellation)
    {
        string? credential = secret;
        if (credential is null) return;
        nextSettlement = DateTimeOffset.MinValue;
        await Flush(cancellation);
        // Any receipt left for this credential, whether active, failed to settle or skipped
        // because a Flush was already running, blocks unlinking.
        if (receipts.Any(item => item.Owner == Owner(credential))) throw new AllowanceException(AllowanceError.SettlementPending);
    }

    async Task Flush(CancellationToken cancellation)
    {
        string? credential = secret;
        // Throttled to one pass every 12 seconds and never run concurrently.
        if (credential is null || settling || DateTimeOffset.UtcNow < nextSettlement) return;
        settling = true;
        nextSettlement = DateTimeOffset.UtcNow.AddSeconds(12);
        // Receipts older than 125 minutes are dropped for every owner unless still active, so a
        // receipt created two and a quarter hours ago is removed without settling.
        if (receipts.RemoveAll(item => item.Created < DateTimeOffset.UtcNow.AddMinutes(-125) && !active.Contains(item.Id)) > 0) Persist();
        try
        {
            // Copied to an array because Discard edits the list during the loop.
            foreach (Receipt receipt in receipts.Where(item => item.Owner == Owner(credential) && !active.Contains(item.Id)).ToArray())
            {
                if (secret != credential || cancellation.IsCancellationRequested) return;
                try
                {
                    WirelessAllowance status = await api.Allowance("settle", new { credential, id = receipt.Id, completed = receipt.Completed }, cancellation);
                    Discard(receipt.Id);
                    revision++;
                    if (secret == credential) Show(ViewState.Available, status);
                }
                catch (AllowanceException error) when (error.Reason == AllowanceError.ReservationEnded)
                {
                    Discard(receipt.Id);
                    nextStatus = DateTimeOffset.MinValue;
                }
                catch (Exception error) when (IsServiceFailure(error)) { return; }
            }
        }
        finally { settling = false; }
    }

    /// <summary>
    /// Legacy counts as disabled only until the feature has been seen enabled.
    /// </summary>
    bool Disabled(Exception error) => error is AllowanceException { Reason: AllowanceError.Disabled } ||
        (!rolloutSeen && error is AllowanceException { Reason: AllowanceError.Legacy });
    /// <summary>
    /// Cancellation appears here too, so callers test their own token first to tell user
    /// cancellation from a failed request.
    /// </summary>
    static bool IsServiceFailure(Exception error) => error is IOException or HttpRequestException or OperationCanceledException or JsonException;
    static string Owner(string credential) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential)));

    void Show(ViewState state, WirelessAllowance? value = null)
    {
        // Records compare by value, so an identical balance raises no Changed event.
        if (State == state && Equals(Balance, value)) return;
        State = state;
        Balance = value;
        Changed?.Invoke();
    }

    /// <summary>
    /// Written to the journal once, on the first enabled response.
    /// </summary>
    void MarkEnabled()
    {
        if (rolloutSeen) return;
        rolloutSeen = true;
        Persist();
    }

    void Discard(Guid id)
    {
        active.Remove(id);
        receipts.RemoveAll(item => item.Id == id);
        Persist();
    }

    Journal? ReadJournal()
    {
        // A missing, unreadable or malformed journal yields null, and the constructor starts
        // empty.
        try { return JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    bool Persist()
    {
        // Writing to a side file and then moving it over the journal replaces the journal in one
        // step, so a failed write leaves the old one intact.
        string temporary = journalPath + ".new";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(journalPath)!);
            File.WriteAllText(temporary, JsonSerializer.Serialize(new Journal(rolloutSeen, receipts)));
            File.Move(temporary, journalPath, true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
}
