/*
 * Turns launch at sign-in on and off through WindowsStartup and checks the current user's Run key,
 * whose value ends with a quoted path followed by --background; the test leaves it disabled.
 */
using Bellalia;
using Xunit;

namespace Bellalia.Tests;

public sealed class StartupTests
{
    [Fact]
    public void LaunchAtSignInIsKeptInTheRunKey()
    {
        WindowsStartup.SetEnabled(true);
        Assert.True(WindowsStartup.IsEnabled());
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("\" --background", (string)key!.GetValue("Bellalia")!);
        WindowsStartup.SetEnabled(false);
        Assert.False(WindowsStartup.IsEnabled());
        // Turning it off twice is harmless.
        WindowsStartup.SetEnabled(false);
    }
}
