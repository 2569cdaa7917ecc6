/*
 * Lets the net48 example program play Explorer's part under Mono while a local HttpListener on
 * port 6799 plays the agent. RunExample starts the example with a list of paths and parses its
 * output into one (path, handler, shows) tuple per handler per path. WithAgent serves requests on
 * a background task only for as long as the run delegate executes, then stops the listener. The
 * tests check that each handler shows only for its own status, and that no handler shows when
 * nothing listens or the agent answers 500.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.WindowsShell;

// The overlay handlers are net48: the example (Sytetor.Backup.Desktop.Windows.ShellExtensions/example) does Explorer's part under Mono,
// a local HttpListener on 127.0.0.1:6799 plays the agent.
public class OverlayHandlersTests
{
    /// <summary>
    /// The order is significant because the fake agent answers with the index of the requested
    /// path, and the expectations pair index i with the handler ending in Statuses[i].
    /// </summary>
    private static readonly string[] Statuses =
        ["Unknown", "Inspecting", "NotMonitored", "Ignored", "SynchPending", "Synching", "Synched", "SyncError"];

    [Fact]
    public void EachHandlerShowsOnlyForTheAgentsInstantStatusOfItsOwn()
    {
        // Each status gets its own path, so a request for "/data/Synched" is answered with "6",
        // its position in paths; a path not in the list would get "-1".
        var paths = Statuses.Select(status => $"/data/{status}").ToArray();
        var answers = WithAgent(request =>
        {
            var path = request.QueryString["entryPath"];
            return (200, Array.IndexOf(paths, path).ToString());
        }, () => RunExample(paths));

        foreach (var (path, status) in paths.Zip(Statuses))
        {
            var shown = answers.Where(answer => answer.Path == path && answer.Shows).Select(answer => answer.Handler).ToList();
            // NotMonitored is the one status for which no handler is expected to show.
            Assert.Equal(status == "NotMonitored" ? [] : ["SytetorFilesystemEntryIconOverlay" + status], shown);
        }
        // Every handler is asked about every path, so 8 statuses times 8 paths gives 64 answers.
        Assert.Equal(Statuses.Length * paths.Length, answers.Count);
    }

    [Fact]
    public void NoOverlayWhenTheAgentIsNotAccessibleOrFails()
    {
        var notAccessible = RunExample(["/data/file.txt"]);
        var failing = WithAgent(_ => (500, "{}"), () => RunExample(["/data/file.txt"]));

        // With no listener running, each of the 8 handlers still reports one answer for the single
        // path, and none of them shows.
        Assert.Equal(Statuses.Length, notAccessible.Count);
        Assert.DoesNotContain(notAccessible, answer => answer.Shows);
        Assert.Equal(Statuses.Length, failing.Count);
        Assert.DoesNotContain(failing, answer => answer.Shows);
    }

    private static T WithAgent<T>(Func<HttpListenerRequest, (int Status, string Body)> answer, Func<T> run)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:6799/");
        listener.Prefixes.Add("http://localhost:6799/"); // the Host the handlers send
        listener.Start();
        var serving = Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes the blocked GetContext throw, which is how the
                // serving loop ends.
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                var (status, body) = answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
        try { return run(); }
        finally { listener.Stop(); serving.Wait(TimeSpan.FromSeconds(5)); }
    }

    private static List<(string Path, string Handler, bool Shows)> RunExample(string[] paths)
    {
        var baseDirectory = new DirectoryInfo(AppContext.BaseDirectory);
        // The configuration is taken from the test output layout, so for bin/Debug/net8.0 it is
        // "Debug", which selects the matching build of the example.
        var configuration = baseDirectory.Parent!.Name;
        var root = baseDirectory;
        // Walks up from the output directory until the directory holding the solution file is
        // found.
        while (!File.Exists(Path.Combine(root.FullName, "Sytetor.Backup.Desktop.sln")))
            root = root.Parent!;
        var example = Path.Combine(root.FullName, "Sytetor.Backup.Desktop.Windows.ShellExtensions", "example", "bin", configuration, "net48",
            "Sytetor.Backup.Desktop.Windows.ShellExtensions.Example.exe");

        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(example);
        foreach (var path in paths)
            start.ArgumentList.Add(path);
        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and block the example.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30_000), "the example did not finish");
        Assert.True(process.ExitCode == 0, $"the example failed: {error.Result}");

        // Each output line is path, handler and "yes" or "no", separated by tabs; any value other
        // than "yes" counts as not shown.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t'))
            .Select(parts => (parts[0], parts[1], parts[2] == "yes"))
            .ToList();
    }
}
