// Stand-in for opening a file or folder through the shell, which Mono can't do on Linux: its
// shell execute runs the path itself and fails on a file that isn't a program. There the path is
// handed to xdg-open, which opens it with the desktop's default application.
using System.Diagnostics;

namespace Bellalia;

internal sealed class Process : System.Diagnostics.Process
{
    public static new Process? Start(ProcessStartInfo start)
    {
        Process process = new() { StartInfo = start };
        if (start.UseShellExecute && Environment.OSVersion.Platform == PlatformID.Unix &&
            (File.Exists(start.FileName) || Directory.Exists(start.FileName)))
            process.StartInfo = new ProcessStartInfo("xdg-open", "\"" + start.FileName.Replace("\"", "\\\"") + "\"") { UseShellExecute = false };
        return process.Start() ? process : null;
    }
}
