/*
 * Runs the built WindowsUtilities executable under Mono with the given arguments and checks its
 * stdout, stderr and exit code, so that `-reservice:<name>` prints an announcement and passes the
 * service controller's error to stderr while still exiting with 0, and any other argument produces
 * no output at all.
 */
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.WindowsService;

public class WindowsUtilitiesTests
{
    private static (string Out, string Error, int Code) Run(string arguments)
    {
        var exe = Path.Combine(MonoProgram.Output("Sytetor.Backup.Desktop.WindowsUtilities"), "Sytetor.Backup.Desktop.WindowsUtilities.exe");
        using var process = MonoProgram.Start("mono", $"\"{exe}\" {arguments}");
        // Both pipes are drained asynchronously before waiting, so a full stdout or stderr buffer
        // cannot stall the child until the 30-second timeout.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(30000), "the restart tool did not exit");
        return (output.Result, error.Result, process.ExitCode);
    }

    [Fact]
    public void Reservice_AnnouncesTheServiceAndReportsTheControllersError()
    {
        var (output, error, code) = Run("-reservice:NoSuchService");

        Assert.Equal("Restarting service NoSuchService", output.Trim());
        Assert.Contains("System.ServiceProcess.ServiceController", error);
        // The exit code stays 0 even though the controller failed for the unknown service.
        Assert.Equal(0, code);
    }

    [Fact]
    public void WithoutReservice_DoesNothing()
    {
        var (output, error, code) = Run("-other");

        Assert.Equal("", output + error);
        Assert.Equal(0, code);
    }
}
