namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

/// <summary>
/// A stream that someone else opened and keeps (e.g. a snapshot of a mailbox), named by Id;
/// uploaders read it but leave it open.
/// </summary>
public class IdentifiedStream : Stream
{
    private readonly Stream _inner;

    public IdentifiedStream(string id, Stream inner)
    {
        Id = id;
        _inner = inner;
    }

    public string Id { get; }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => _inner.Position = value; }
    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => _inner.ReadAsync(buffer, offset, count, cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
    public override void Flush() => _inner.Flush();
    public override void SetLength(long value) => _inner.SetLength(value);
    public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
}
