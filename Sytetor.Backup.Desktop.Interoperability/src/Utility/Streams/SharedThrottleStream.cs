/*
 * Wraps another stream and caps how many bytes it reads or writes per period, for the directions
 * chosen by ThrottlingMode. On construction each instance adds itself to a static registry. The
 * number of registered throttled streams splits the static ReadThrottlingLimit and
 * WriteThrottlingLimit into equal per-stream shares. Each instance also runs its own background
 * loop. Every ThrottlingPeriod that loop refills the instance's ReadQuota and WriteQuota from
 * those shares and opens its own proceed signals. ReadAsync and WriteAsync move data in chunks no
 * larger than the remaining quota and block on the signal once it is spent, while Close and
 * Dispose unregister the stream and stop its loop.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

/// <summary>
/// A direction not selected in ThrottlingMode passes straight through to the inner stream, and
/// every member except Read, Write and their async forms delegates to it unchanged.
/// </summary>
public class SharedThrottleStream : Stream
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    /// <summary>
    /// Validation runs before registration, so a rejected stream never changes the shared counts or
    /// starts a refill loop. ThrottlingMode is tested as flags, so a value with both bits throttles
    /// both directions.
    /// </summary>
    public SharedThrottleStream(Stream innerStream, ThrottlingMode throttlingMode)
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

        // Each instance runs its own refill loop; it stops only when the token is cancelled or
        // _isClosed is set, and Close sets _isClosed.
        _autoSetTask = Task.Run(async () =>
        {
            while (!_cancellationTokenSource.Token.IsCancellationRequested && !_isClosed)
            {
                // Refills happen only while at least one stream is registered for either
                // direction; a direction this instance does not throttle is skipped.
                if (NumberOfReadSharers > 0 || NumberOfWriteSharers > 0)
                {
                    if (_isReadThrottled)
                    {
                        IRuntimeInfo.CentralLoggerS.LogWarning("Resetting read quota");
                        lock (SharedReadThrottlingLock)
                        {
                            // The quota is replaced, not added to, so bytes left over from the
                            // last period are lost. Example: ReadThrottlingLimit 3000 with three
                            // read-throttled streams sets ReadQuota to 1000 on each refill.
                            ReadQuota = IndividualReadQuota;
                            _readProceedSignal.Set();
                        }
                        IRuntimeInfo.CentralLoggerS.LogWarning("Read quota reset");
                    }

                    if (_isWriteThrottled)
                    {
                        IRuntimeInfo.CentralLoggerS.LogWarning("Resetting write quota");
                        lock (SharedWriteThrottlingLock)
                        {
                            WriteQuota = IndividualWriteQuota;
                            _writeProceedSignal.Set();
                        }
                        IRuntimeInfo.CentralLoggerS.LogWarning("Write quota reset");
                    }
                }

                // The delay takes no token, so after cancellation or Close the loop may run up to
                // one more period before it exits; Dispose waits for that.
                await Task.Delay(ThrottlingPeriod);
            }
        }, _cancellationTokenSource.Token);
    }
    public static ulong ThrottlingRate => 1;
    /// <summary>
    /// Both limits are bytes per period for all registered streams together and default to 0.
    /// Shares are recomputed only when a stream is added or removed, so a changed limit takes
    /// effect at the next registration change.
    /// </summary>
    public static ulong ReadThrottlingLimit { get; set; }
    /// <summary>
    /// This is subtracted from each stream's share after the division; the result is unsigned, so
    /// keep the charge at or below the share.
    /// </summary>
    public static ulong ReadTransferValidationCharge { get; set; } = 0;
    public static ulong WriteThrottlingLimit { get; set; }
    public static ulong WriteTransferValidationCharge { get; set; } = 0;
    /// <summary>
    /// The loop refills once per period, so ThrottlingRate is refills per second: 1000 / 1 gives a
    /// 1000 ms period, and integer division rounds down for larger rates.
    /// </summary>
    public static TimeSpan ThrottlingPeriod { get; set; } = TimeSpan.FromMilliseconds(1000 / ThrottlingRate);

    /// <summary>
    /// Bytes this instance may still read in the current period; set by the refill loop and reduced
    /// by AllocateReadQuota.
    /// </summary>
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
    /// Stream.Close calls Dispose(true), which calls this Close again; on that second pass
    /// _isClosed is already set, so base.Close is skipped and the cycle ends. RemoveParticipant and
    /// the inner Close run on each call, but the registry adjusts the counts only the first time.
    /// </summary>
    public override void Close()
    {
        RemoveParticipant(this);
        _innerStream?.Close();
        if (!_isClosed)
        {
            _isClosed = true;
            base.Close();
        }
    }

    /// <summary>
    /// Blocks on ReadAsync using the instance's own token, which Dispose cancels.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, _cancellationTokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();
    /// <summary>
    /// Unlike a typical stream read, this keeps reading until count bytes arrive, the inner stream
    /// ends or the token is cancelled, waiting for quota between chunks. Example: quota 500 per
    /// period and count 1200 give reads of 500, 500 and 200 spread over three periods.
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
                IRuntimeInfo.CentralLoggerS.LogWarning("Waiting for read signal");
                // Waiting with the token throws OperationCanceledException on cancellation, which
                // the catch below logs and rethrows.
                _readProceedSignal.Wait(cancellationToken);
                IRuntimeInfo.CentralLoggerS.LogWarning("Got the signal");

                // The grant never exceeds count, so the cast back to int cannot overflow.
                int allocatedCount = (int)AllocateReadQuota((ulong)count, this);
                IRuntimeInfo.CentralLoggerS.LogWarning("Requested read count: {count}, allocated read count: {allocatedCount}", count, allocatedCount);

                int bytesRead = await _innerStream.ReadAsync(buffer, offset, allocatedCount, cancellationToken);

                // An empty read means end of stream only when bytes were granted; with a grant of
                // 0 the loop simply waits for the next refill.
                if (bytesRead == 0 && allocatedCount > 0)
                {
                    break;
                }

                totalBytesRead += bytesRead;
                offset += bytesRead;
                count -= bytesRead;
            }

            // If the loop stopped on cancellation, the stream closes itself, leaving the shared
            // division, and still returns the bytes read so far.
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

    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, _cancellationTokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();
    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        await WriteAsync(_innerStream, buffer, offset, count, cancellationToken);
    }

    /// <summary>
    /// The unthrottled path writes to _innerStream rather than destination; the only caller passes
    /// _innerStream, so both are the same. Each chunk is flushed before the next one is requested.
    /// A cancellation seen between chunks ends the loop without an exception, so part of the buffer
    /// may stay unwritten.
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
            IRuntimeInfo.CentralLoggerS.LogWarning("Waiting for write signal");
            _writeProceedSignal.Wait(cancellationToken);
            IRuntimeInfo.CentralLoggerS.LogWarning("Got the write signal");

            try
            {
                int allocatedCount = (int)AllocateWriteQuota((ulong)count, this);
                IRuntimeInfo.CentralLoggerS.LogWarning("Requested write count: {count}, allocated write count: {allocatedCount}", count, allocatedCount);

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
    /// <summary>
    /// Registered stream counts per direction; changed only under the matching lock, together with
    /// the individual quota.
    /// </summary>
    private static ulong NumberOfWriteSharers = 0;
    private static ulong NumberOfReadSharers = 0;
    private static ulong SharedReadQuota = 0;
    private static ulong SharedWriteQuota = 0;
    /// <summary>
    /// Each throttled stream's share for one period, recomputed whenever a stream is added or
    /// removed.
    /// </summary>
    private static ulong IndividualReadQuota = 0;
    private static ulong IndividualWriteQuota = 0;
    private readonly ManualResetEventSlim _readProceedSignal = new(true);
    private readonly ManualResetEventSlim _writeProceedSignal = new(true);
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly Stream _innerStream;
    private readonly bool _isReadThrottled;
    private readonly bool _isWriteThrottled;
    /// <summary>
    /// Keyed by Id, so TryAdd and TryRemove let each instance be counted in and out at most once.
    /// </summary>
    private readonly static ConcurrentDictionary<Guid, SharedThrottleStream> ConcurrentStreams = new();
    private readonly Task? _autoSetTask;
    private bool _isClosed;


    /// <summary>
    /// Grants the smaller of the request and the instance's remaining quota and deducts it under
    /// the read lock. When the instance quota reaches 0 its own signal is reset, so the next pass
    /// of ReadAsync blocks until the refill loop sets it again. Example: ReadQuota 500 and a
    /// request of 1200 grant 500 and leave 0.
    /// </summary>
    private static ulong AllocateReadQuota(ulong requestedQuota, SharedThrottleStream stream)
    {
        ulong quotaToConsume = Math.Min(requestedQuota, stream.ReadQuota);

        lock (SharedReadThrottlingLock)
        {
            stream.ReadQuota -= quotaToConsume;
            SharedReadQuota -= quotaToConsume;
        }

        if (SharedReadQuota == 0)
        {
            SharedReadProceedSignal.Reset();
        }

        if (stream.ReadQuota == 0)
        {
            stream._readProceedSignal.Reset();
        }

        return quotaToConsume;
    }
    private static ulong AllocateWriteQuota(ulong requestedQuota, SharedThrottleStream stream)
    {
        ulong quotaToConsume = Math.Min(requestedQuota, stream.WriteQuota);

        lock (SharedWriteThrottlingLock)
        {
            stream.WriteQuota -= quotaToConsume;
            SharedWriteQuota -= quotaToConsume;
        }

        if (SharedWriteQuota == 0)
        {
            SharedWriteProceedSignal.Reset();
        }

        if (stream.WriteQuota == 0)
        {
            stream._writeProceedSignal.Reset();
        }

        return quotaToConsume;
    }
    /// <summary>
    /// Each new throttled stream shrinks every share. Example: WriteThrottlingLimit 4000 with a
    /// charge of 100 gives 3900 for one writer and (4000 / 2) - 100 = 1900 once a second joins.
    /// Streams already running pick up the new share at their next refill.
    /// </summary>
    private static void AddParticipant(SharedThrottleStream stream)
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

            IRuntimeInfo.CentralLoggerS.LogWarning("Participant added: {streamId}, Total read participants: {numberOfReadSharers}, Total write participants: {numberOfWriteSharers}", stream.Id, NumberOfReadSharers, NumberOfWriteSharers);
        }
    }
    /// <summary>
    /// Math.Max keeps the divisor at 1 when the last stream of a direction leaves, so the division
    /// cannot fail.
    /// </summary>
    private static void RemoveParticipant(SharedThrottleStream stream)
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

            IRuntimeInfo.CentralLoggerS.LogWarning("Participant removed: {streamId}, Total read participants: {numberOfReadSharers}, Total write participants: {numberOfWriteSharers}", stream.Id, NumberOfReadSharers, NumberOfWriteSharers);
        }
    }

    /// <summary>
    /// Order matters. Close unregisters first. Cancelling the token then stops the refill loop and
    /// makes any pending Wait throw. The loop is awaited before the task, signals and token source
    /// are disposed, because the loop still sets the signals and Task.Dispose needs a finished
    /// task. An ObjectDisposedException from Cancel is ignored.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Close();

            try
            {
                _cancellationTokenSource.Cancel(false);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex.GetBaseException() is ObjectDisposedException) { }

            // The predicate matches any finished task, since RanToCompletion, Canceled and Faulted
            // are the last TaskStatus values.
            _autoSetTask?.Watch(e => e.Status >= TaskStatus.RanToCompletion).WaitFor(true);

            _autoSetTask?.Dispose();
            _readProceedSignal.Dispose();
            _writeProceedSignal.Dispose();
            _cancellationTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Runs the synchronous disposal, so it can block while the refill loop stops.
    /// </summary>
    public override ValueTask DisposeAsync()
    {
        Dispose(true);
        return ValueTask.CompletedTask;
    }
}
