/*
 * Adds byte observation to StreamBase: a stream built with only an inactivity limit that, after
 * each read or write completes, hands a new array holding just the transferred bytes to an
 * optional callback. Callbacks run only between StartMonitoring and StopMonitoring, while gating,
 * cancellation and inactivity handling stay with StreamBase.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

public class WatchStream : StreamBase
{
    private readonly Action<WatchStream, byte[]> _readAction;
    private readonly Action<WatchStream, byte[]> _writeAction;
    /// <summary>
    /// Off until StartMonitoring, so transfers before that never reach the callbacks.
    /// </summary>
    private bool _switch;
    
    public WatchStream(string name, Stream stream, TimeSpan maxInactivityDuration,
        Action<WatchStream, byte[]> readAction = null, Action<WatchStream, byte[]> writeAction = null,
        CancellationToken cancellationToken = default) 
        : base(stream, new MonitoringStrategy(
            maxInactivityDuration: maxInactivityDuration), cancellationToken: cancellationToken)
    {
        Name = name;
        _readAction = readAction;
        _writeAction = writeAction;
    }

    public string Name { get; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Unlike the base, synchronous calls pass CancellationToken.None as the caller token.
        return ReadAsync(buffer, offset, count, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        WriteAsync(buffer, offset, count, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return await ReadAsync(InnerStream, buffer, offset, count, cancellationToken);
    }

    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        await WriteAsync(InnerStream, buffer, offset, count, cancellationToken);
    }

    protected override async Task<int> ReadAsync(Stream stream, byte[] buffer, int offset, int count,
        CancellationToken cancellationToken)
    {
        int numberOfBytesRead = await base.ReadAsync(stream, buffer, offset, count, cancellationToken);
        // The range copies only the bytes read into a new array; a read of 0 bytes still calls the
        // action, with an empty array.
        if (_switch) _readAction?.Invoke(this, buffer[offset..(offset + numberOfBytesRead)]);
        return numberOfBytesRead;
    }

    protected override async Task WriteAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        await base.WriteAsync(stream, buffer, offset, count, cancellationToken);
        // Runs only after the base write finishes, so a cancelled or failed write skips the
        // callback.
        if (_switch) _writeAction?.Invoke(this, buffer[offset..(offset + count)]);
    }

    public void StartMonitoring()
    {
        _switch = true;
    }

    public void StopMonitoring()
    {
        _switch = false;
    }
}
