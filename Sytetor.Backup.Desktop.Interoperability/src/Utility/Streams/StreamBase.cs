/*
 * Wraps another stream so each read and write passes through a shared gate, a set of linked
 * cancellation sources and an optional DataTransferMonitor, while seeking, length and flushing go
 * straight to the inner stream. Synchronous reads and writes block on the async paths, which the
 * protected ReadAsync and WriteAsync overloads implement and subclasses can extend. A one-second
 * timer can cancel the current operation once every recorded transfer time is older than the
 * inactivity limit. Closing flushes, closes the inner stream, reports a final status to
 * StatusChangedAsync handlers, marks the stream closed and then disposes it through the base
 * Close.
 */
using System.Net.NetworkInformation;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

public class StreamBase : Stream
{
    /// <summary>
    /// Starts set so the first operation passes; each protected read or write waits for it, resets
    /// it while the inner call runs and sets it again in its finally block, holding off other
    /// operations that wait on it until then.
    /// </summary>
    protected readonly ManualResetEventSlim ProceedSignal = new(true);
    protected readonly string StreamTag;
    private readonly Timer _activityWatcher;

    private bool _beingWatched;
    private ActivityStatus _lastActivityStatus;
    /// <summary>
    /// Linked source whose token every inner read or write uses; it combines the internal timeout
    /// source, the constructor token and the last caller token, and the inactivity timer cancels
    /// it.
    /// </summary>
    private CancellationTokenSource _cancellation;
    /// <summary>
    /// Holds the TransferCompleteTimeout; it is only replaced once missing or cancelled, so its
    /// timer counts from its creation across many operations, not per call.
    /// </summary>
    private CancellationTokenSource _internalCancellation;
    private CancellationToken _cancellationToken;
    /// <summary>
    /// Caller token from the last rebuild; a different token on the next call forces a new linked
    /// source.
    /// </summary>
    private CancellationToken _lastDynamicCancellationToken;

    public StreamBase(Stream innerStream = null, MonitoringStrategy monitoringStrategy = null,
        object mediationObject = null, CancellationToken cancellationToken = default)
    {
        InnerStream = innerStream;
        // Null unless the inner stream is a NetworkStream itself or a SharedThrottleStreamStatic
        // whose InnerStream is one.
        InnerNetworkStream = innerStream as NetworkStream ?? (innerStream as SharedThrottleStreamStatic)?.InnerStream as NetworkStream;
        _cancellationToken = cancellationToken;
        MediationObject = mediationObject;
            
        string id = Guid.NewGuid().ToString();
        // Default Guid text has no braces, so the tag is the part after the last dash, e.g.
        // 0123456789ab from text ending in -0123456789ab.
        StreamTag = id.Trim('{', '}')[(id.LastIndexOf('-') + 1)..];
        Statistics = new DataTransferMonitor(monitoringStrategy);
        // Polls every 200 ms until IsClosed turns true or the constructor token is cancelled; a
        // cancel during the delay throws, so the task then ends cancelled rather than completed.
        Completion = Task.Run(async () =>
        {
            while (!IsClosed && !_cancellationToken.IsCancellationRequested)
                await Task.Delay(200, cancellationToken);
        });
            
        // With a zero inactivity limit no timer exists, and StartWatch and StopWatch then just
        // return true.
        if (Statistics.MonitoringStrategy.MaxInactivityDuration != default)
        {
            // Created dormant with infinite due time and period; StartWatch below arms it to tick
            // every second with the monitor as state.
            _activityWatcher = new Timer(state =>
            {
                DataTransferMonitor statistics = state as DataTransferMonitor;
                // The ?? only yields null when neither a read nor a write time was recorded, so a
                // stream with no transfer yet is not cancelled.
                if (!(statistics?.LastReadDateTime ?? statistics?.LastWriteDateTime).HasValue) return;
                // Each recorded time must be older than now minus the limit; with a 30 s limit, a
                // read 40 s ago and a write 10 s ago return early, while both over 30 s fall
                // through to cancel.
                if (statistics.LastReadDateTime.HasValue && !(statistics.LastReadDateTime
                    < DateTime.Now - statistics.MonitoringStrategy.MaxInactivityDuration)) return;
                if (statistics.LastWriteDateTime.HasValue && !(statistics.LastWriteDateTime
                    < DateTime.Now - statistics.MonitoringStrategy.MaxInactivityDuration)) return;
                try
                {
                    // Cancels only the current linked source, so the running read or write fails
                    // with cancellation; its parent sources stay untouched and the next call
                    // builds a fresh linked source.
                    _cancellation?.Cancel(true);
                }
                catch (ObjectDisposedException)
                {
                    // The source was replaced by a concurrent read or write.
                }
                // The timer is stopped after firing once; in this class only the constructor arms
                // it.
                StopWatch();
            }, Statistics, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            StartWatch();
        }
    }
    public delegate Task StatusChangedEventHandlerAsync(
        StreamBase source, ActivityStatus status, string statusComments = null);
        
    public event StatusChangedEventHandlerAsync StatusChangedAsync;
        
    public Task Completion { get; protected set; }
    public Stream InnerStream { get; protected set; }
    public object MediationObject { get; }
        
    protected NetworkStream InnerNetworkStream { get; set; }

    public virtual long TotalBytesRead { get;protected set; }
    public virtual long TotalBytesWritten { get;protected set; }
    public DataTransferMonitor Statistics { get; }
    public bool IsClosed { get; protected set; }
    public bool IsDisposed { get; protected set; }
        
        
    public override bool CanRead => InnerStream.CanRead;
    public override bool CanSeek => InnerStream.CanSeek;
    public override bool CanWrite => InnerStream.CanWrite;
    public override long Length => InnerStream.Length;
    public override long Position
    {
        get => InnerStream.Position;
        set => InnerStream.Position = value;
    }
        
    public override void Flush()
    {
        InnerStream.Flush();
    }
        
    public override async Task FlushAsync(CancellationToken cancellationToken)
    {
        await InnerStream.FlushAsync(cancellationToken);
    }
        
    public override long Seek(long offset, SeekOrigin origin)
    {
        return InnerStream.Seek(offset, origin);
    }
        
    public override void SetLength(long value)
    {
        InnerStream.SetLength(value);
    }
        
    public override int Read(byte[] buffer, int offset, int count)
    {
        // Passes the current linked token, or None before any operation, as the caller token; it
        // differs from the stored caller token, so the linked source is rebuilt.
        return ReadAsync(buffer, offset, count, _cancellation?.Token ?? CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
    }
        
    public override void Write(byte[] buffer, int offset, int count)
    {
        WriteAsync(buffer, offset, count, _cancellation?.Token ?? CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
    }
        
    public override async Task<int> ReadAsync(
        byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return await ReadAsync(InnerStream, buffer, offset, count, cancellationToken);
    }
        
    public override async Task WriteAsync(
        byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        await WriteAsync(InnerStream, buffer, offset, count, cancellationToken);
    }
        
    protected virtual async Task<int> ReadAsync(
        Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        // Linking canceling tokens
        if (_cancellation == null || _cancellation.Token.IsCancellationRequested ||
            _internalCancellation == null || _internalCancellation.IsCancellationRequested ||
            cancellationToken != _lastDynamicCancellationToken)
        {
            // The old linked source is disposed before relinking; the internal source survives
            // unless it is gone or has fired.
            _cancellation?.Dispose();
            if (_internalCancellation == null || _internalCancellation.IsCancellationRequested)
            {
                _internalCancellation?.Dispose();
                // A zero TransferCompleteTimeout gives a source with no timer; otherwise it
                // cancels itself after that span, logging the stream tag when it does.
                _internalCancellation = Statistics.MonitoringStrategy.TransferCompleteTimeout == default
                    ? new CancellationTokenSource()
                    : new CancellationTokenSource(Statistics.MonitoringStrategy.TransferCompleteTimeout);
                _internalCancellation.Token.Register(
                    () => IRuntimeInfo.CentralLoggerS.LogDebug("Streaming operation timed-out (R): {streamTag}", StreamTag));
            }
            // Any of three sources cancels the operation: the timeout, the token given to the
            // constructor, or the caller's token.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _internalCancellation.Token, _cancellationToken, cancellationToken);
            _lastDynamicCancellationToken = cancellationToken;
        }
            
        try
        {
            // Blocks synchronously, even on this async path, until the gate is set or the linked
            // token is cancelled, which throws before Reset while the finally still sets the gate.
            ProceedSignal.Wait(_cancellation.Token);
            ProceedSignal.Reset();
            int numberOfBytesRead = 0;
            // Only None mode counts bytes here; in other modes ExecuteStatisticalProcess records
            // them and TotalBytesRead stays unchanged.
            if (Statistics.MonitoringStrategy.StatisticsTypeForReads == DataTransferStatisticsType.None)
            {
                numberOfBytesRead = await stream.ReadAsync(buffer, offset, count, _cancellation.Token);
                TotalBytesRead += numberOfBytesRead;
                return numberOfBytesRead;
            }

            // The monitor runs the delegate and records the count it returns; numberOfBytesRead is
            // captured by the closure so the method can return it afterwards.
            await Statistics.ExecuteStatisticalProcess(
                Statistics.MonitoringStrategy.StatisticsTypeForReads,
                async () =>
                {
                    numberOfBytesRead = await stream.ReadAsync(buffer, offset, count, _cancellation.Token);
                    return numberOfBytesRead;
                });
            return numberOfBytesRead;
        }
        finally
        {
            ProceedSignal.Set(); // release the lock
        }
    }
        
    protected virtual async Task WriteAsync(
        Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        // Linking canceling tokens
        if (_cancellation == null || _cancellation.Token.IsCancellationRequested ||
            _internalCancellation == null || _internalCancellation.IsCancellationRequested ||
            cancellationToken != _lastDynamicCancellationToken)
        {
            _cancellation?.Dispose();
            if (_internalCancellation == null || _internalCancellation.IsCancellationRequested)
            {
                _internalCancellation?.Dispose();
                _internalCancellation = Statistics.MonitoringStrategy.TransferCompleteTimeout == default
                    ? new CancellationTokenSource()
                    : new CancellationTokenSource(Statistics.MonitoringStrategy.TransferCompleteTimeout);
                _internalCancellation.Token.Register(
                    () => IRuntimeInfo.CentralLoggerS.LogDebug("Streaming operation timed-out (W): {streamTag}", StreamTag));
            }
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _internalCancellation.Token, _cancellationToken, cancellationToken);
            _lastDynamicCancellationToken = cancellationToken;
        }

        try
        {
            ProceedSignal.Wait(_cancellation.Token);
            ProceedSignal.Reset();
            // As with reads, TotalBytesWritten grows only in None mode.
            if (Statistics.MonitoringStrategy.StatisticsTypeForWrites == DataTransferStatisticsType.None)
            {
                await stream.WriteAsync(buffer, offset, count, _cancellation.Token);
                // Adds the requested count, since Stream.WriteAsync returns no byte count and a
                // completed write takes all of it.
                TotalBytesWritten += count;
                return;
            }

            await Statistics.ExecuteStatisticalProcess(
                Statistics.MonitoringStrategy.StatisticsTypeForWrites,
                async () =>
                {
                    await stream.WriteAsync(buffer, offset, count, _cancellation.Token);
                    return count;
                });
        }
        finally
        {
            ProceedSignal.Set(); // release the lock
        }
    }

    private bool StartWatch()
    {
        // Arms the timer only once; returns true with no timer or when already armed, otherwise
        // the result of Timer.Change, which also becomes the watched flag.
        return _activityWatcher == null || _beingWatched
            ? true
            : (_beingWatched = _activityWatcher.Change(
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)));
    }

    private bool StopWatch()
    {
        // Disarms an armed timer and clears the flag when Timer.Change succeeds, returning that
        // result; with no timer or when not armed it returns true.
        return _activityWatcher is { } && _beingWatched
            ? !(_beingWatched = !_activityWatcher.Change(Timeout.Infinite, Timeout.Infinite))
            : true;
    }

    private void ChangeStatus(ActivityStatus status, string statusComments = null)
    {
        // Repeats of the last status and any change after disposal are dropped, so handlers never
        // see the same status twice in a row.
        if (status == _lastActivityStatus || IsDisposed) return;
        _lastActivityStatus = status;
        // Blocks the caller until the handler task finishes, so a handler exception surfaces here;
        // with several subscribers only the last one's task is awaited.
        StatusChangedAsync?.Invoke(this, status, statusComments).ConfigureAwait(false).GetAwaiter().GetResult();
    }
        
    public override void Close()
    {
        // Cancel any delayed tasks
        _internalCancellation?.Cancel(false);
        // Close the stream
        CloseAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
    }
        
    public async Task CloseAsync(bool isSuccessful)
    {
        // Flushes with the constructor token, not a per-call one, before the inner stream is
        // closed.
        await FlushAsync(_cancellationToken);
        InnerStream?.Close();
        try
        {
            ChangeStatus(isSuccessful ? ActivityStatus.Successful : ActivityStatus.Failed);
        }
        catch (Exception exception)
        {
            // Handler exceptions never escape closing; an ActivityException from
            // ActivityOrigin.LocalService is dropped without logging, any other is logged.
            if (exception is not ActivityException { Origin: ActivityOrigin.LocalService })
                IRuntimeInfo.CentralLoggerS.LogError(exception, "Exception at Stream.StatusChanged handler!");
        }
        // Set before base.Close, which calls Dispose(true); Dispose then sees IsClosed and does
        // not close again.
        IsClosed = true;
        base.Close();
    }

    protected override void Dispose(bool disposing)
    {
        // Closing first means a stream disposed while open still flushes and reports Successful
        // before its resources go.
        if (!IsClosed)
            Close();
        ProceedSignal.Dispose();
        InnerStream?.Dispose();
        // The timer is disarmed before it is disposed, and the sources are nulled so the timer
        // callback's null check skips them.
        StopWatch();
        _activityWatcher?.Dispose();
        _internalCancellation?.Dispose();
        _internalCancellation = null;
        _cancellation?.Dispose();
        _cancellation = null;
        base.Dispose(disposing);
        IsDisposed = true; 
        GC.SuppressFinalize(this);
    }

    public override ValueTask DisposeAsync()
    {
        // No async cleanup exists; this runs the synchronous Dispose and returns a completed task.
        Dispose(true);
        return ValueTask.CompletedTask;
    }
}
