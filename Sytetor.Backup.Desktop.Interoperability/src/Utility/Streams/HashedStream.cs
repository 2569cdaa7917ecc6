using System.Security.Cryptography;

namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

/// <summary>
/// Reads through an inner stream and hashes (SHA-256) the bytes read, so a file's hash is had from
/// the same pass that reads it. Hash is complete once the stream has been read to its end.
/// </summary>
public class HashedStream : Stream
{
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private byte[]? _final;

    public HashedStream(Stream inner)
    {
        Inner = inner;
    }

    public Stream Inner { get; }

    /// <summary>
    /// The path of the file read, where the inner stream has one.
    /// </summary>
    public string? Id => (Inner as FileStream)?.Name;

    public byte[] Hash => _final ??= _hash.GetHashAndReset();

    public override int Read(byte[] buffer, int offset, int count)
    {
        int read = Inner.Read(buffer, offset, count);
        _hash.AppendData(buffer, offset, read);
        return read;
    }

    public override bool CanRead => Inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => Inner.Length;
    public override long Position { get => Inner.Position; set => throw new NotSupportedException(); }
    public override void Flush() => Inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Inner.Dispose();
            _hash.Dispose();
        }
        base.Dispose(disposing);
    }
}
