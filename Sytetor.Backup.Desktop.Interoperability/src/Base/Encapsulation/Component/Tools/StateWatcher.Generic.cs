/*
 * Samples a value source, synchronous or asynchronous, on a background loop and records each read
 * by time, so callers can measure how the value changed over a recent window. ExpireAfter and
 * CheckEvery can be chained before Start. Start launches the loop, Stop cancels it through the
 * internal token source, and Restart waits for it to end, clears the history and starts again.
 * WaitFor and WaitForNotNullValue poll the source directly instead of reading the history.
 */
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;

public class StateWatcher<T> : StateWatcher
{
    private readonly Func<T> _subject;
    private readonly Func<Task<T>>? _subjectAsync;
    /// <summary>
    /// Keyed by DateTime.Now, so of two reads in the same clock tick only the later is kept.
    /// </summary>
    private readonly Dictionary<DateTime, T> _stateHistory = new();
    private Task? _watchTask;
    private TimeSpan _checkFrequency = TimeSpan.FromSeconds(10);
    private TimeSpan _timeout = TimeSpan.FromDays(3);
    /// <summary>
    /// Token the running loop observes, chosen in Start.
    /// </summary>
    private CancellationToken _cancellationToken;
    private CancellationToken _externalToken;
    /// <summary>
    /// Start and ExpireAfter recompute this from _startTime and _timeout, and the loop re-reads it
    /// on each pass, so a changed timeout also applies to a running watch.
    /// </summary>
    private DateTime _expireDateTime = DateTime.MaxValue;
    private DateTime _startTime = DateTime.MinValue;
    private CancellationTokenSource _internalTokenSource = new();
    private CancellationTokenSource? _linkedTokenSource;

    public StateWatcher(Func<T> subject)
    {
        _subject = subject;
    }

    public StateWatcher(Func<Task<T>> subjectAsync)
    {
        _subjectAsync = subjectAsync;
    }

    public StateWatcher<T> ExpireAfter(TimeSpan timeout)
    {
        // Before the first start _startTime is MinValue (0 ticks), so this only rejects timeouts
        // whose expiry would overflow DateTime.
        if (_startTime.Ticks + timeout.Ticks > DateTime.MaxValue.Ticks)
            throw new ArgumentOutOfRangeException(nameof(timeout),
                @"The timeout value can not point to an unknown future-date!");

        // The lifted comparison is false while there is no task, so the past-date check only
        // applies once Start has run.
        if (_watchTask?.Status >= TaskStatus.Created && _startTime + timeout < DateTime.Now)
            throw new ArgumentOutOfRangeException(nameof(timeout), "The timeout value can not point to past date-time!");
        _timeout = timeout;
        _expireDateTime = _startTime + _timeout;
        return this;
    }

    public StateWatcher<T> CheckEvery(TimeSpan checkFrequency)
    {
        _checkFrequency = checkFrequency;
        return this;
    }

    public void ReadCurrentValue()
    {
        // An async source is waited on synchronously, so this blocks the calling thread, the
        // loop's thread included.
        var value = _subjectAsync != null ? _subjectAsync().ConfigureAwait(false).GetAwaiter().GetResult() : _subject();
        lock (_stateHistory)
            _stateHistory[DateTime.Now] = value;
    }

    public StateWatcher<T> Start(CancellationToken ct = default)
    {
        // Statuses up to WaitingForChildrenToComplete mean the task has not finished, so calling
        // Start again while watching changes nothing.
        if (_watchTask?.Status <= TaskStatus.WaitingForChildrenToComplete)
            return this;
        _externalToken = ct;
        // A source cancelled by Stop can't be reset, so a new one is made before starting again.
        if (_internalTokenSource.IsCancellationRequested)
            _internalTokenSource = new CancellationTokenSource();
        // A new caller token is linked with the internal one, so either Stop or the caller can end
        // the loop. The token already in use is kept as it is. With no token, only Stop can end
        // the loop.
        if (!ct.Equals(default) && !ct.Equals(_cancellationToken))
        {
            _linkedTokenSource?.Dispose();
            _linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_internalTokenSource.Token, ct);
            _cancellationToken = _linkedTokenSource.Token;
        }
        else if (!ct.Equals(default) && ct.Equals(_cancellationToken))
        {
            _cancellationToken = ct;
        }
        else
        {
            _cancellationToken = _internalTokenSource.Token;
        }

        _watchTask?.Dispose();
        _watchTask = Task.Run(async () =>
        {
            _startTime = DateTime.Now;
            _expireDateTime = _startTime + _timeout;
            while (!_cancellationToken.IsCancellationRequested && DateTime.Now < _expireDateTime)
            {
                ReadCurrentValue();
                // Cancellation makes Task.Delay throw, so a stopped loop ends with its task
                // Canceled.
                await Task.Delay(_checkFrequency, _cancellationToken);
            }
        }, _cancellationToken);
        return this;
    }

    public void Stop()
    {
        _internalTokenSource.Cancel();
        // Task.Dispose throws on an unfinished task, so the task is disposed only once complete.
        if (_watchTask?.IsCompleted == true)
            _watchTask.Dispose();
    }

    public void Restart(CancellationToken ct = default)
    {
        Stop();
        // Wait rethrows the loop's cancellation inside an AggregateException, which is swallowed
        // because cancelling is how the loop is meant to end.
        try { if (_watchTask?.IsCompleted == false) _watchTask.Wait(); } catch (AggregateException) { }
        lock (_stateHistory)
            _stateHistory.Clear();
        // Without a new token, the caller's last token is reused, linked to a fresh internal
        // source.
        Start(ct.Equals(default) ? _externalToken : ct);
    }

    public T? DifferenceInLast(TimeSpan timePeriod, Func<T, T, T> differenceCalculator, bool refreshNow = true)
    {
        if (refreshNow)
            ReadCurrentValue();
        lock (_stateHistory)
        {
            // Example: reads at 0s, 10s and 20s, a refresh at 25s and a 10s period give a cutoff
            // of 15s, so current is the 25s read and previous is the 10s read.
            var currentRecord =
                _stateHistory.OrderBy(value => value.Key).LastOrDefault().Value;
            // When the search yields null because no read is old enough, the earliest read is used
            // instead.
            var previousRecord =
                _stateHistory.Where(value => value.Key <= (DateTime.Now - timePeriod))
                    .OrderBy(value => value.Key).LastOrDefault().Value
                ??
                _stateHistory.OrderBy(value => value.Key).FirstOrDefault().Value;
            return differenceCalculator(currentRecord, previousRecord);
        }
    }

    public TimeSpan GetElapsed() => _startTime == DateTime.MinValue ? TimeSpan.Zero : (DateTime.Now - _startTime);

    public async Task<T> GetCurrentValueAsync()
    {
        return await (_subjectAsync?.Invoke() ?? Task.FromResult(_subject()));
    }

    public T WaitFor(T value,
        Action<ResultWaitingOptions>? waitConfigurator =
            null)
    {
        // Unless the caller supplies options, the wait polls at the watcher's check interval and
        // gives up after its timeout.
        waitConfigurator ??= options =>
        {
            options.CheckInterval = _checkFrequency;
            options.Timeout = _timeout;
        };
        return _subjectAsync == null
            ? _subject.WaitForValue(value, waitConfigurator)
            : _subjectAsync.WaitForValueAsync(value, waitConfigurator).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public T WaitForNotNullValue(Action<ResultWaitingOptions>? waitConfigurator = null)
    {
        waitConfigurator ??= options =>
        {
            options.CheckInterval = _checkFrequency;
            options.Timeout = _timeout;
        };
        Func<T> subject = _subject ?? (() => _subjectAsync!().ConfigureAwait(false).GetAwaiter().GetResult());
        return subject.WaitForNotNullValue(waitConfigurator);
    }

    /// <summary>
    /// History values are handed over for disposal only when T is disposable or async-disposable.
    /// </summary>
    protected override IEnumerable<object?> GetDisposableResources()
        => typeof(IDisposable).IsAssignableFrom(typeof(T)) || typeof(IAsyncDisposable).IsAssignableFrom(typeof(T))
            ? _stateHistory.Values.Select(value => value as object)
            : Array.Empty<object>();
}
