/*
 * Runs DesktopAccount and DesktopAllowance against a Python account service that each test starts
 * for itself. The constructor deletes the stored account folder, starts the service on a free port
 * and points BELLALIA_ACCOUNT_API at the address the service prints. Dispose kills the service
 * before the next test clears the folder again. Linked brings a new account through the whole link
 * flow and loads its allowance, and most tests start from it.
 */
using System.Diagnostics;
using System.IO;
using Bellalia;
using Xunit;

namespace Bellalia.Tests;

/// <summary>DesktopAccount and DesktopAllowance against the account service stand-in in stubs/.</summary>
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// The service process this instance started and owns, ended in Dispose.
    /// </summary>
    private readonly Process service;

    /// <summary>
    /// xUnit builds one instance per test, so each test gets a fresh service with a 600-second code
    /// lifetime.
    /// </summary>
    public AccountTests() : this(600) { }

    /// <summary>
    /// codeLifetime goes to the service as --code-lifetime; ExpiredPendingCodeIsDropped builds a
    /// second instance with 1 so a code can expire during the test.
    /// </summary>
    private AccountTests(double codeLifetime)
    {
        // Every test starts with no stored link and a new account, whose state the stand-in keeps
        // in this home.
        string stored = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bellalia", "Account");
        if (Directory.Exists(stored)) Directory.Delete(stored, true);
        // Climbs four folders from the test assembly's folder, so an assembly in
        // root/tests/bin/Debug/net48 gives root.
        string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(AccountTests).Assembly.CodeBase).LocalPath)!, "../../../.."));
        // With --port 0 the service picks its own port, which is why the address is read back from
        // its output.
        service = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "account_service.py")}\" --port 0 --code-lifetime {codeLifetime} --state \"{Path.Combine(stored, "service.json")}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The address is the third space-separated word of the service's first output line. The
        // API path is appended to it directly, so the address has to end with a slash.
        string address = service.StandardOutput.ReadLine()!.Split(' ')[2];
        // The variable is process-wide, so a nested instance overwrites the outer instance's
        // address for the rest of the test.
        Environment.SetEnvironmentVariable("BELLALIA_ACCOUNT_API", address + "api/bellalia/device/");
    }

    public void Dispose()
    {
        // Waits for the stand-in to end, so it writes no state while the next test clears it.
        service.Kill();
        service.WaitForExit();
        service.Dispose();
    }

    /// <summary>
    /// Start must give a pending code. The first forced refresh must still find the account
    /// unlinked and the second must find it linked. The allowance is then loaded so callers can
    /// read State and Balance.
    /// </summary>
    private static async Task<DesktopAccount> Linked()
    {
        DesktopAccount account = new();
        await account.Start(CancellationToken.None);
        Assert.NotNull(account.PendingLink);
        await account.Refresh(CancellationToken.None, force: true);
        Assert.False(account.Linked);
        await account.Refresh(CancellationToken.None, force: true);
        Assert.True(account.Linked);
        await account.Allowance.Refresh(CancellationToken.None, force: true);
        return account;
    }

    [Fact]
    public async Task LinkedAccountGetsTheFreeAllowanceAndIsRemembered()
    {
        DesktopAccount fresh = new();
        // Before any link, Wi-Fi is refused.
        Assert.False(fresh.CanUseWireless);
        DesktopAccount account = await Linked();
        Assert.Null(account.PendingLink);
        Assert.True(account.CredentialRemembered);
        Assert.Equal(DesktopAllowance.ViewState.Available, account.Allowance.State);
        Assert.True(account.CanUseWireless);
        Assert.Equal("Free", account.CurrentPlanTitle);
        Assert.Equal("1 transfer left", account.Allowance.Balance!.Slots);
        // Restarted, the remembered link allows Wi-Fi once the service confirms it, before the
        // allowance loads (receiving from the tray never loads it).
        DesktopAccount restarted = new();
        Assert.True(restarted.Linked);
        Assert.False(restarted.CanUseWireless);
        await restarted.Refresh(CancellationToken.None, force: true);
        Assert.True(restarted.CanUseWireless);
    }

    [Fact]
    public async Task ReservationsSettleAndTheFreeAllowanceRunsOut()
    {
        DesktopAccount account = await Linked();
        // Reserving 5,000 bytes takes the Free plan's only transfer, so the count drops to 0 at
        // once.
        Guid? unfinished = await account.Allowance.Reserve(5_000, CancellationToken.None);
        Assert.Equal(0, account.Allowance.Balance!.RemainingTransfers);
        // A transfer that didn't complete gives its reservation back.
        account.Allowance.Finish(unfinished!.Value, false);
        // Finish is not awaited, so the test polls until the released transfer shows up in the
        // balance.
        await WaitFor(() => account.Allowance.Balance!.RemainingTransfers == 1);

        Guid? sent = await account.Allowance.Reserve(5_000, CancellationToken.None);
        account.Allowance.Finish(sent!.Value, true);
        // A completed transfer keeps its slot and charges its bytes: 1,000,000,000 − 5,000 =
        // 999,995,000 bytes remain.
        await WaitFor(() => account.Allowance.Balance!.RemainingBytes == 1_000_000_000 - 5_000);
        // With no transfers left, the next reservation is refused with Limit.
        AllowanceException refused = await Assert.ThrowsAsync<AllowanceException>(() => account.Allowance.Reserve(5_000, CancellationToken.None));
        Assert.Equal(AllowanceError.Limit, refused.Reason);
    }

    [Fact]
    public async Task UnlinkClearsTheLink()
    {
        DesktopAccount account = await Linked();
        await account.Unlink(CancellationToken.None);
        Assert.False(account.Linked);
        Assert.Null(account.CurrentPlanTitle);
        Assert.False(new DesktopAccount().Linked);

        // A link ended elsewhere refuses the next reservation for that reason.
        DesktopAccount relinked = await Linked();
        // A second DesktopAccount picks up the same stored link and unlinks it without relinked
        // knowing.
        await new DesktopAccount().Unlink(CancellationToken.None);
        AllowanceException refused = await Assert.ThrowsAsync<AllowanceException>(() => relinked.Allowance.Reserve(5_000, CancellationToken.None));
        Assert.Equal(AllowanceError.LinkRequired, refused.Reason);
        Assert.Equal(DesktopAllowance.ViewState.LinkRequired, relinked.Allowance.State);
    }

    [Fact]
    public async Task ExpiredPendingCodeIsDropped()
    {
        using AccountTests shortLived = new(1);
        // The nested instance has already wiped the stored state, started a service with a
        // one-second code lifetime and replaced the API address. The outer service keeps running
        // until both instances are disposed.
        DesktopAccount account = new();
        await account.Start(CancellationToken.None);
        Assert.NotNull(account.PendingLink);
        // 1.2 seconds is past the one-second code lifetime.
        await Task.Delay(1200);
        await account.Refresh(CancellationToken.None, force: true);
        Assert.Null(account.PendingLink);
        Assert.False(account.Linked);
        Assert.Equal("That code expired. Generate a new one to try again.", account.Notice);
    }

    internal static async Task WaitFor(Func<bool> condition)
    {
        // Polls up to 50 times 100 ms, about five seconds. The final assert fails the test if the
        // condition never became true.
        for (int attempt = 0; attempt < 50 && !condition(); attempt++) await Task.Delay(100);
        Assert.True(condition());
    }
}
