// Stand-in for the Superluminal profiler driver that the performance profiling task uses. The
// profiler program is not available here: this records the agent process's own CPU time, memory
// and thread count once per sampling interval into a CSV file in the output folder, and hands the
// file to the caller's upload callback when the session ends.
using System.Diagnostics;
using System.Globalization;

namespace Sytetor.Backup.Desktop.Interoperability.Utility;

public class SuperluminalProfiler
{
    private readonly string _profilerDirectoryPath;
    private readonly string _outputDirectoryPath;
    private readonly Func<string, Task> _onOutputFile;
    private readonly TimeSpan _samplingInterval;
    private readonly TimeSpan _maximumDuration;

    /// <param name="samplingIntervalMilliseconds">Time between two samples.</param>
    /// <param name="maximumDurationMinutes">Upper bound of a session, whatever is requested.</param>
    public SuperluminalProfiler(string profilerDirectoryPath, string outputDirectoryPath, Func<string, Task> onOutputFile,
        double samplingIntervalMilliseconds, double maximumDurationMinutes)
    {
        _profilerDirectoryPath = profilerDirectoryPath;
        _outputDirectoryPath = outputDirectoryPath;
        _onOutputFile = onOutputFile;
        _samplingInterval = TimeSpan.FromMilliseconds(samplingIntervalMilliseconds);
        _maximumDuration = TimeSpan.FromMinutes(maximumDurationMinutes);
    }

    /// <summary>
    /// Samples until the duration passes or the token is cancelled, then hands the output file on.
    /// </summary>
    public async Task EnableProfiling(TimeSpan duration, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_outputDirectoryPath);
        var outputFile = Path.Join(_outputDirectoryPath, $"profile_{DateTime.Now:yyyyMMddHHmmss}.csv");
        var end = DateTime.Now + (duration < _maximumDuration ? duration : _maximumDuration);
        using var process = Process.GetCurrentProcess();
        await using (var writer = new StreamWriter(outputFile))
        {
            await writer.WriteLineAsync("time,cpu_ms,working_set_bytes,threads");
            while (DateTime.Now < end && !cancellationToken.IsCancellationRequested)
            {
                process.Refresh();
                await writer.WriteLineAsync(string.Join(',', DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
                    process.TotalProcessorTime.TotalMilliseconds.ToString(CultureInfo.InvariantCulture), process.WorkingSet64, process.Threads.Count));
                try { await Task.Delay(_samplingInterval, cancellationToken); }
                catch (TaskCanceledException) { break; }
            }
        }

        await _onOutputFile(outputFile);
    }
}
