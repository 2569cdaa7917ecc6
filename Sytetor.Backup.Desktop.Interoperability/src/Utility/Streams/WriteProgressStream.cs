namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

/// <summary>
/// Passes writes to the inner stream and reports the number of bytes of each write.
/// </summary>
public class WriteProgressStream(Stream stream) : Stream
{
    /// <summary>
    /// Called after each write completes, with that write's byte count. It is not called when the
    /// inner write throws.
    /// </summary>
    public Action<long>? OnBytesWritten { get; set; }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => stream.CanWrite;
    public override long Length => stream.Length;
    public override long Position { get => stream.Position; set => throw new NotSupportedException(); }

    public override void Write(byte[] buffer, int offset, int count)
    {
        stream.Write(buffer, offset, count);
        OnBytesWritten?.Invoke(count);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await stream.WriteAsync(buffer, cancellationToken);
        OnBytesWritten?.Invoke(buffer.Length);
    }

    /// <summary>
    /// Routed through the memory overload so each array write reports progress exactly once.
    /// </summary>
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush() => stream.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => stream.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
