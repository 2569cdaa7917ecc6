/*
 * Each test copies the updater service's build output into its own temporary folder and writes an
 * app config pointing its log and update folders there. It places a shell-script worker beside it
 * and hosts the service in the foreground under mono-service. The tests then judge the service
 * only by its log lines, the pids the worker appended to starts.txt, and the files it copied.
 * StartService returns only once the service has started its worker and can receive SIGTERM, so
 * stopping never races OnStart. Dispose stops a host that is still running before deleting the
 * folder.
 */
using System.Globalization;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.WindowsService;

// Each test copies the updater service's output to a temp folder, puts a worker YedekDosya.exe beside it (a shell
// script that notes its pid in starts.txt), and hosts the service with mono-service.
public sealed class WindowsServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("svc018-").FullName;
    private System.Diagnostics.Process _host;

    /// <summary>
    /// Both read as empty until the service or the worker has created its file, so early polls see
    /// no match rather than an exception.
    /// </summary>
    private string LogText => File.Exists(Path.Combine(_dir, "logs", "updateLogs.txt")) ? File.ReadAllText(Path.Combine(_dir, "logs", "updateLogs.txt")) : "";
    private string[] Starts => File.Exists(Path.Combine(_dir, "starts.txt")) ? File.ReadAllLines(Path.Combine(_dir, "starts.txt")) : [];

    private void StartService(string workerSeconds, DateTime? lastCheck = null, string offeredVersion = null)
    {
        foreach (var file in Directory.GetFiles(MonoProgram.Output("Sytetor.Backup.Desktop.WindowsService")))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(_dir, "updates"));
        if (offeredVersion != null)
            File.WriteAllText(Path.Combine(_dir, "updates", "version.txt"), offeredVersion);
        File.WriteAllText(Path.Combine(_dir, "Sytetor.Backup.Desktop.WindowsService.exe.config"),
            $"""
            <?xml version="1.0" encoding="utf-8"?>
            <configuration><appSettings>
              <add key="ProgramDataDirectoryPath" value="{_dir}/logs/" />
              <add key="AutomaticUpdaterFolder" value="{_dir}/updates" />
            </appSettings></configuration>
            """);
        var worker = Path.Combine(_dir, "YedekDosya.exe");
        // The script appends its pid and then execs sleep, so the sleeping process keeps the pid
        // that was recorded.
        File.WriteAllText(worker, $"#!/bin/sh\necho $$ >> '{_dir}/starts.txt'\nexec sleep {workerSeconds}\n");
        // The owner must be able to execute the script for the service to start it as its worker.
        File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (lastCheck != null)
            File.WriteAllLines(Path.Combine(_dir, "AutomaticUpdater-00000000-0000-0000-0000-000000000000.txt"), [lastCheck.Value.ToString("o", CultureInfo.InvariantCulture), ""]);

        // --no-daemon keeps mono-service in the foreground, so _host is the service process
        // itself, and the lock file and working directory stay inside the test folder.
        _host = MonoProgram.Start("mono-service", $"--no-daemon -l:{_dir}/service.lock -d:{_dir} Sytetor.Backup.Desktop.WindowsService.exe", _dir);
        MonoProgram.WaitUntil(() => LogText.Contains("Starting to watch the service process"), "the service to start its worker");
        // mono-service catches SIGTERM (bit 0x4000 of SigCgt) only after OnStart returns; a stop sent before that ends it without OnStop.
        MonoProgram.WaitUntil(() => (Convert.ToUInt64(File.ReadLines($"/proc/{_host.Id}/status").First(line => line.StartsWith("SigCgt:"))[7..].Trim(), 16) & 0x4000) != 0, "mono-service to catch SIGTERM");
    }

    private void StopService()
    {
        // mono-service now and then misses a signal (one sent again stops it), so the stop is sent up to three times.
        for (var i = 0; i < 3 && !_host.HasExited; i++)
        {
            // Each try sends SIGTERM through kill and waits up to 5 seconds for the host to exit.
            MonoProgram.Start("kill", $"-TERM {_host.Id}").WaitForExit();
            _host.WaitForExit(5000);
        }
        Assert.True(_host.HasExited, "mono-service did not stop");
    }

    [Fact]
    public void Start_LogsChecksAndRestartsTheWorkerWhenItExits()
    {
        StartService(workerSeconds: "0.3");

        // A worker that sleeps 0.3 seconds exits almost at once, so a second recorded pid proves
        // the service restarted it.
        MonoProgram.WaitUntil(() => Starts.Length >= 2, "the worker to be restarted");
        Assert.Contains("Update service is starting...", LogText);
        Assert.Contains("UpdateStepon is Nothing", LogText);
        Assert.Contains("Forcing to check update..", LogText);
        Assert.Contains("Recycling the service process...", LogText);
        Assert.Contains("Re-starting the service process.", LogText);
    }

    [Fact]
    public void Stop_KillsTheWorkerAndDoesNotRestartIt()
    {
        StartService(workerSeconds: "60");
        MonoProgram.WaitUntil(() => Starts.Length == 1, "the worker to start");
        var workerPid = Starts[0];

        StopService();
        // The pause gives the service time to restart the worker if it were going to, so the
        // single-start check below is meaningful.
        Thread.Sleep(1000);

        // The worker counts as gone when its /proc entry is missing or shows it as a zombie.
        Assert.False(File.Exists($"/proc/{workerPid}/status") && !File.ReadAllText($"/proc/{workerPid}/status").Contains("zombie"), "worker still running");
        Assert.Single(Starts);
        Assert.Contains("Stopping to watch the service process. KeepServiceProcessAlive: off.", LogText);
    }

    [Fact]
    public void UpdateCheck_IsNotForcedWithinFiveMinutesOfTheLastOne()
    {
        // A last check two minutes ago is inside the five-minute window, so no forced check is
        // logged.
        StartService(workerSeconds: "60", lastCheck: DateTime.Now.AddMinutes(-2));

        Assert.Contains("UpdateStepon is Nothing", LogText);
        Assert.DoesNotContain("Forcing to check update..", LogText);
    }

    [Fact]
    public void NewerVersionInTheUpdateFolder_IsInstalled()
    {
        StartService(workerSeconds: "60", offeredVersion: "1.2");

        Assert.Contains("Update is ready.", LogText);
        // The offered version file is copied from the update folder into the service folder.
        Assert.Equal("1.2", File.ReadAllText(Path.Combine(_dir, "version.txt")));
    }

    public void Dispose()
    {
        // The pattern is false when _host is null, so a test whose service never started only
        // deletes the folder.
        if (_host is { HasExited: false })
            StopService();
        Directory.Delete(_dir, recursive: true);
    }
}
