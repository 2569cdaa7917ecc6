using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Communication;

[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<CloudStandIn>;

/// <summary>
/// Starts stubs/CloudService on a free port of 127.0.0.1, points SYTETOR_CLOUD_BASE_URL at it
/// (once per test run: the base addresses are read once).
/// </summary>
public class CloudStandIn : IDisposable
{
    public const string User = "agent@example.local", Password = "s3cret";
    // One stand-in for the whole test run, shared with the other parts' cloud tests: the base
    // addresses are read once per process.
    public static readonly int SharedPort = FreePort();
    public readonly int Port = SharedPort;
    private static Process? _process;

    public CloudStandIn()
    {
        Environment.SetEnvironmentVariable("SYTETOR_CLOUD_BASE_URL", $"http://127.0.0.1:{Port}/");
        if (_process is not { HasExited: false }) Start();
    }

    /// <summary>Starts the stand-in (stopping a running one), with the token lifetime given in seconds.</summary>
    public void Start(int tokenTtl = 3600)
    {
        Stop();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Sytetor.Backup.Desktop.sln"))) root = Path.GetDirectoryName(root)!;
        var dll = Path.Combine(root, "stubs/CloudService/bin/Debug/net10.0/CloudService.dll");
        if (!File.Exists(dll))
            Process.Start("dotnet", $"build \"{Path.Combine(root, "stubs/CloudService/CloudService.csproj")}\"")!.WaitForExit();
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --user {User} --password {Password} --port {Port} --token-ttl {tokenTtl}") { RedirectStandardOutput = true })!;
        _process.BeginOutputReadLine(); // its log is not needed; reading it keeps the pipe from filling
        var started = _process;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (!started.HasExited) started.Kill(); };
        for (var waited = 0; waited < 200; waited++, Thread.Sleep(50))
            try { using var client = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { }
        throw new InvalidOperationException("The cloud stand-in did not start.");
    }

    public void Stop()
    {
        if (_process is not { HasExited: false }) return;
        _process.Kill();
        _process.WaitForExit();
    }

    // The stand-in is shared by the whole run and stopped when the test host exits.
    public void Dispose() { }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
