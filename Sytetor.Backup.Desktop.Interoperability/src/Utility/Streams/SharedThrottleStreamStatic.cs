/*
 * Wraps another stream and caps the bytes read and written per period across all instances
 * combined, for the directions chosen by ThrottlingMode. A single controller loop, started by the
 * static constructor, refills one shared read pool and one shared write pool to the full limits
 * each ThrottlingPeriod and opens the shared signals. Throttled reads and writes wait on those
 * signals and draw chunks from the pool under its lock, first come first served. Once a pool runs
 * dry its signal is reset, and every throttled stream in that direction waits for the next refill.
 * Instances join the registry when built and leave it on Close.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;

namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

/// <summary>
/// Unselected directions pass straight through, as do all members except Read, Write and their
/// async forms.
/// </summary>
public class SharedThrottleStreamStatic :Stream
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    /// <summary>
    /// Validation precedes registration, so a rejected stream is never counted.
    /// </summary>
    public SharedThrottleStreamStatic(Stream innerStream, ThrottlingMode throttlingMode)
    {
        _isReadThrottled = (throttlingMode & ThrottlingMode.Read) != 0;
        _isWriteThrottled = (throttlingMode & ThrottlingMode.Write) != 0;

        if (_isReadThrottled && !innerStream.CanRead)
        {
            throw new ArgumentException("The underlying stream doesn't support reading!", nameof(innerStream));
        }

        if (_isWriteThrottled && !innerStream.CanWrite)
        {
            throw new ArgumentException("The underlying stream doesn't support writing!", nameof(innerStream));
        }

        _innerStream = innerStream;
        ThrottlingMode = throttlingMode;

        AddParticipant(this);
    }


    /// <summary>
    /// Runs once, before the type is first used, so the controller is running by the time the first
    /// instance registers and keeps looping for the life of the process.
    /// </summary>
    static SharedThrottleStreamStatic()
    {
        ControllerTask = Task.Run(async () =>
        {
            await ExecuteControllTask();
        });
    }
    public static ulong ThrottlingRate => 1;
    /// <summary>
    /// Both limits are bytes per period for all instances together and default to 0; the controller
    /// reads them on every refill, so a change applies from the next period.
    /// </summary>
    public static ulong ReadThrottlingLimit { get; set; }
    public static ulong ReadTransferValidationCharge { get; set; } = 0;
    public static ulong WriteThrottlingLimit { get; set; }
    public static ulong WriteTransferValidationCharge { get; set; } = 0;

    /// <summary>
    /// 1000 / 1 gives a refill period of 1000 ms.
    /// </summary>
    public static TimeSpan ThrottlingPeriod { get; set; } = TimeSpan.FromMilliseconds(1000 / ThrottlingRate);
    public ulong ReadQuota { get; private set; }
    public ulong WriteQuota { get; private set; }
    public ThrottlingMode ThrottlingMode { get; }
    public override bool CanRead => _innerStream.CanRead;
    public override bool CanSeek => _innerStream.CanSeek;
    public override bool CanWrite => _innerStream.CanWrite;
    public override long Length => _innerStream.Length;
    public override long Position
    {
        get => _innerStream.Position;
        set => _innerStream.Position = value;
    }
    public Stream InnerStream => _innerStream;

    public override long Seek(long offset, SeekOrigin origin) => _innerStream.Seek(offset, origin);
    public override void SetLength(long value) => _innerStream.SetLength(value);
    public override void Flush() => _innerStream.Flush();
    /// <summary>
    /// This does not call base.Close, so Dispose(bool) is never reached from Close. Repeated calls
    /// remove the stream from the counts only once.
    /// </summary>
    public override void Close()
    {
        RemoveParticipant(this);
        _innerStream?.Close();
    }

    /// <summary>
    /// With CancellationToken.None, a synchronous read ends only when count bytes arrive, the inner
    /// stream ends or an exception is thrown.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
    /// <summary>
    /// All throttled instances wait on the same signal and draw from one pool, so a single stream
    /// can spend a whole period's bytes before others get any.
    /// </summary>
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        if (!_isReadThrottled)
        {
            return await _innerStream.ReadAsync(buffer, offset, count, cancellationToken);
        }

        int totalBytesRead = 0;

        try
        {
            while (count > 0 && !cancellationToken.IsCancellationRequested)
            {
                // Passing the wait reserves nothing. If another stream empties the pool first the
                // grant is 0, and the empty read that follows is not taken as end of stream.
                SharedReadProceedSignal.Wait(cancellationToken);

                int allocatedCount = (int)AllocateReadQuota((ulong)count, this);

                int bytesRead = await _innerStream.ReadAsync(buffer, offset, allocatedCount, cancellationToken);

                if (bytesRead == 0 && allocatedCount > 0)
                {
                    break;
                }

                totalBytesRead += bytesRead;
                offset += bytesRead;
                count -= bytesRead;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            IRuntimeInfo.CentralLoggerS.LogError(ex, "Shared throttle read failed!");
            throw;
        }

        return totalBytesRead;
    }

    /// <summary>
    /// Like Read, this blocks with no token, so only completion or an exception ends it.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        await WriteAsync(_innerStream, buffer, offset, count, cancellationToken);
    }

    /// <summary>
    /// Each chunk is flushed before the next is requested. A grant of 0 writes nothing and the loop
    /// waits again. Cancellation between chunks closes the stream and ends the loop, possibly
    /// leaving part of the buffer unwritten.
    /// </summary>
    private async Task WriteAsync(Stream destination, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        if (!_isWriteThrottled)
        {
            await _innerStream.WriteAsync(buffer, offset, count, cancellationToken);
            return;
        }

        while (count > 0 && !cancellationToken.IsCancellationRequested)
        {
            SharedWriteProceedSignal.Wait(cancellationToken);

            try
            {
                int allocatedCount = (int)AllocateWriteQuota((ulong)count, this);

                await destination.WriteAsync(buffer, offset, allocatedCount, cancellationToken);
                await destination.FlushAsync(cancellationToken);

                offset += allocatedCount;
                count -= allocatedCount;

                if (cancellationToken.IsCancellationRequested)
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                IRuntimeInfo.CentralLoggerS.LogError(ex, "Shared throttle write failed!");
                throw;
            }
        }
    }
    private readonly static object SharedReadThrottlingLock = new();
    private readonly static object SharedWriteThrottlingLock = new();
    private readonly static ManualResetEventSlim SharedReadProceedSignal = new(true);
    private readonly static ManualResetEventSlim SharedWriteProceedSignal = new(true);
    private readonly static ConcurrentDictionary<Guid, SharedThrottleStreamStatic> ConcurrentStreams = new();
    private readonly Stream _innerStream;
    private readonly bool _isReadThrottled;
    private readonly bool _isWriteThrottled;
    /// <summary>
    /// The current controller loop; replaced when the loop restarts after an error.
    /// </summary>
    private static Task ControllerTask = null;
    private static ulong NumberOfWriteSharers = 0;
    private static ulong NumberOfReadSharers = 0;
    /// <summary>
    /// Bytes left in the shared pool for this period; reset to the limit by the controller and
    /// drawn down by the allocators under the matching lock.
    /// </summary>
    private static ulong SharedReadQuota = 0;
    private static ulong SharedWriteQuota = 0;
    /// <summary>
    /// Per-stream shares recomputed on registration changes; the allocators here draw from the
    /// shared pools.
    /// </summary>
    private static ulong IndividualReadQuota = 0;
    private static ulong IndividualWriteQuota = 0;
    private bool _isClosed;

    /// <summary>
    /// While any stream is registered, sets both pools to the full limits, discarding leftovers,
    /// and opens both signals; with none registered the signals keep their last state. On an
    /// exception it logs and starts a fresh copy of itself on the thread pool, replacing
    /// ControllerTask, so refills resume.
    /// </summary>
    internal static async Task ExecuteControllTask()
    {
        try
        {
            while (true)
            {
                if (ConcurrentStreams.Count >= 1)
                {
                    SharedReadQuota = ReadThrottlingLimit;
                    SharedWriteQuota = WriteThrottlingLimit;
                    SharedReadProceedSignal.Set();
                    SharedWriteProceedSignal.Set();
                }

                await Task.Delay(ThrottlingPeriod);
            }
        }
        catch (Exception ex)
        {
            IRuntimeInfo.CentralLoggerS.LogError(ex, "Bandwidth limiting failed!");

            ControllerTask = Task.Run(async () =>
            {
                await ExecuteControllTask();
            });
        }
    }

    /// <summary>
    /// The whole grant, including the signal reset, happens under the read lock, so two streams
    /// cannot take the same bytes. Example: from a pool of 1000, a request of 700 gets 700 and
    /// leaves 300; a following request of 500 gets 300, the pool hits 0 and the shared signal stays
    /// reset until the controller's next refill.
    /// </summary>
    private static ulong AllocateReadQuota(ulong requestedQuota, SharedThrottleStreamStatic stream)
    {
        lock (SharedReadThrottlingLock)
        {
            var l_quotaToConsume = Math.Min(requestedQuota, SharedReadQuota);
            stream.ReadQuota -= l_quotaToConsume;
            SharedReadQuota -= l_quotaToConsume;

            if (SharedReadQuota == 0)
            {
                SharedReadProceedSignal.Reset();
            }

            return l_quotaToConsume;
        }
    }
    /// <summary>
    /// Same steps as the read grant, applied to the write pool and write signal under the write
    /// lock.
    /// </summary>
    private static ulong AllocateWriteQuota(ulong requestedQuota, SharedThrottleStreamStatic stream)
    {
        lock (SharedWriteThrottlingLock)
        {
            var quotaToConsume = Math.Min(requestedQuota, SharedWriteQuota);
            stream.WriteQuota -= quotaToConsume;
            SharedWriteQuota -= quotaToConsume;

            if (SharedWriteQuota == 0)
            {
                SharedWriteProceedSignal.Reset();
            }

            return quotaToConsume;
        }
    }
    /// <summary>
    /// Registering makes the controller's count check pass, so the pools refill from the next
    /// period on. Shares use limit / max(count, 1) minus the charge; with a limit of 2000 and two
    /// read streams each share is 1000.
    /// </summary>
    private static void AddParticipant(SharedThrottleStreamStatic stream)
    {
        if (ConcurrentStreams.TryAdd(stream.Id, stream))
        {
            if (stream._isReadThrottled)
            {
                lock (SharedReadThrottlingLock)
                {
                    NumberOfReadSharers++;
                    IndividualReadQuota = (ReadThrottlingLimit / Math.Max(NumberOfReadSharers, 1)) - ReadTransferValidationCharge;
                }
            }

            if (stream._isWriteThrottled)
            {
                lock (SharedWriteThrottlingLock)
                {
                    NumberOfWriteSharers++;
                    IndividualWriteQuota = (WriteThrottlingLimit / Math.Max(NumberOfWriteSharers, 1)) - WriteTransferValidationCharge;
                }
            }
        }
    }
    /// <summary>
    /// TryRemove succeeds once per Id, so repeated Close calls lower the counts only once; Math.Max
    /// keeps the divisor at 1 once the last stream leaves.
    /// </summary>
    private static void RemoveParticipant(SharedThrottleStreamStatic stream)
    {
        if (ConcurrentStreams.TryRemove(stream.Id, out _))
        {
            if (stream._isReadThrottled)
            {
                lock (SharedReadThrottlingLock)
                {
                    NumberOfReadSharers--;
                    IndividualReadQuota = (ReadThrottlingLimit / Math.Max(NumberOfReadSharers, 1)) - ReadTransferValidationCharge;
                }
            }

            if (stream._isWriteThrottled)
            {
                lock (SharedWriteThrottlingLock)
                {
                    NumberOfWriteSharers--;
                    IndividualWriteQuota = (WriteThrottlingLimit / Math.Max(NumberOfWriteSharers, 1)) - WriteTransferValidationCharge;
                }
            }
        }
    }

    /// <summary>
    /// Only the close step runs here; an ObjectDisposedException raised while closing is ignored.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                Close();
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex.GetBaseException() is ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Disposes synchronously and returns an already completed task, so callers have nothing to
    /// await.
    /// </summary>
    public override ValueTask DisposeAsync()
    {
        Dispose(true);
        return ValueTask.CompletedTask;
    }
}
