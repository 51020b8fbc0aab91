/*
 * Keeps one resident instance per session: a later launch asks the running one to open its window
 * and exits, while the first launch builds the transfer window and runs the message loop until
 * that window closes.
 */
namespace Bellalia;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        bool background = args.Contains("--background", StringComparer.Ordinal);
        using EventWaitHandle notification = new(
            false,
            EventResetMode.AutoReset,
            @"Local\Bellalia.OpenRequested");
        using Mutex instance = new(true, @"Local\Bellalia.App", out bool first);
        // The mutex already existed, so another instance is running; a background launch leaves it
        // undisturbed.
        if (!first)
        {
            if (!background)
            {
                notification.Set();
            }
            return;
        }

        ApplicationConfiguration.Initialize();
        string pairingDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bellalia",
            "Paired");
        using PairedTransfer paired = new(pairingDirectory, mailbox: null);
        using ApplicationContext context = new();
        using TransferWindow window = new(
            paired,
            Path.Combine(pairingDirectory, "onboarding-complete"),
            Path.Combine(pairingDirectory, "receive-enabled"));
        window.FormClosed += (_, _) => context.ExitThread();
        // Reading Handle creates the window's handle now, before the wait callback can call
        // RequestOpen and even when a background start never shows the window.
        _ = window.Handle;
        // The callback runs on a thread-pool thread once per Set, because the auto-reset event
        // releases one wait each time.
        RegisteredWaitHandle notificationRegistration = ThreadPool.RegisterWaitForSingleObject(
            notification,
            (_, _) => window.RequestOpen(),
            null,
            Timeout.Infinite,
            false);
        try
        {
            if (!background)
            {
                window.Show();
            }
            window.StartResident();
            Application.Run(context);
        }
        finally
        {
            notificationRegistration.Unregister(null);
        }
    }
}
