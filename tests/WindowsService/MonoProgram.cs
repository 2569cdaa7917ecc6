/*
 * Locates the net48 build output of another project in the solution, starts processes with their
 * output redirected, and polls a condition until it holds or a time limit passes.
 */
using System.Diagnostics;

namespace Sytetor.Backup.Desktop.Tests.WindowsService;

// Runs the net48 programs (the updater service, the restart tool) under Mono, as a user would, from their build output.
internal static class MonoProgram
{
    public static string Output(string partFolder)
    {
        // With a base directory such as tests/bin/Debug/net8.0/, the parent is Debug, and four
        // levels up is the solution root. The path becomes root/partFolder/bin/Debug/net48.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..", partFolder, "bin", configuration, "net48"));
    }

    public static Process Start(string fileName, string arguments, string workingDirectory = null)
    {
        var info = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        if (workingDirectory != null)
            info.WorkingDirectory = workingDirectory;
        return Process.Start(info)!;
    }

    /// <summary>
    /// The condition is checked every 100 ms. After the given number of seconds (15 by default), a
    /// TimeoutException names what was awaited.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, string what, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }
}
