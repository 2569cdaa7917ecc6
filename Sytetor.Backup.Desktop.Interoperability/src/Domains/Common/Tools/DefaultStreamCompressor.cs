/*
 * Compresses and decompresses streams with GZip, Zstd or LZ4, either into a stream the caller
 * supplies or into a new in-memory stream. The memory-stream overloads build options from the
 * caller's configurator, force the output to stay open, and pass the options through Propagate to
 * the stream-to-stream overloads. Those overloads do the copying through a codec stream made by
 * CreateCompressionStream or CreateDecompressionStream.
 */
using System.IO.Compression;
using Autofac;
using K4os.Compression.LZ4.Streams;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using ZstdNet;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

public class DefaultStreamCompressor : ComponentBase<ICommonContext>, IStreamCompressor
{
    public DefaultStreamCompressor(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }

    public async Task<Stream> CompressAsync(Stream inputStream, Action<Tools.CompressionOptions> optionsConfigurator)
    {
        var internalTargetStream = new MemoryStream();
        var compressionOptions = new Tools.CompressionOptions();
        optionsConfigurator?.Invoke(compressionOptions);
        // The memory stream is returned to the caller, so it must survive the inner call's close
        // step.
        compressionOptions.CloseOutputStream = false;
        await CompressAsync(inputStream, internalTargetStream, compressionOptions.Propagate);
        internalTargetStream.Seek(0, SeekOrigin.Begin); // handed back to be read from its start
        return internalTargetStream;
    }

    public async Task<long> CompressAsync(Stream inputStream, Stream outputStream,
        Action<Tools.CompressionOptions> optionsConfigurator)
    {
        var resultOptions = new Tools.CompressionOptions();
        optionsConfigurator?.Invoke(resultOptions);
        // Both streams are rewound, so they must be seekable, and the whole input is compressed
        // whatever its current position.
        outputStream.Seek(0, SeekOrigin.Begin);
        inputStream.Seek(0, SeekOrigin.Begin);
        var compressionStream = CreateCompressionStream(outputStream, resultOptions.Algorithm);
        try
        {
            await inputStream.CopyToAsync(compressionStream, resultOptions.CancellationToken);
            await inputStream.FlushAsync(resultOptions.CancellationToken);
            await compressionStream.FlushAsync(resultOptions.CancellationToken);
            await outputStream.FlushAsync(resultOptions.CancellationToken);
            // Closing the codec stream writes its final block, so the length is read only after
            // this.
            compressionStream.Close();
            // This is the length of the entire output stream, not only of the bytes written by
            // this call.
            var compressedLength = outputStream.Length;
            if (resultOptions.CloseOutputStream)
                outputStream.Close();
            if (resultOptions.CloseInputStream)
                inputStream.Close();
            return compressedLength;
        }
        finally
        {
            // Runs on every path, so the codec stream is released even when copying is cancelled
            // or fails.
            await compressionStream.DisposeAsync();
        }
    }


    public async Task<Stream> DecompressAsync(Stream inputStream, Action<Tools.CompressionOptions> optionsConfigurator)
    {
        var compressionOptions = new Tools.CompressionOptions();
        optionsConfigurator?.Invoke(compressionOptions);
        // Kept open for the same reason as in CompressAsync. The inner call rewinds the stream, so
        // it comes back ready to read.
        compressionOptions.CloseOutputStream = false;
        var internalTargetStream = new MemoryStream();
        await DecompressAsync(inputStream, internalTargetStream, compressionOptions.Propagate);
        return internalTargetStream;
    }

    public async Task DecompressAsync(Stream inputStream, Stream outputStream,
        Action<Tools.CompressionOptions> optionsConfigurator)
    {
        var resultOptions = new Tools.CompressionOptions();
        optionsConfigurator?.Invoke(resultOptions);
        // Unlike compression, the input is not rewound, so decoding starts at its current
        // position.
        outputStream.Seek(0, SeekOrigin.Begin);
        var decompressionStream = CreateDecompressionStream(inputStream, resultOptions.Algorithm);
        try
        {
            await decompressionStream.CopyToAsync(outputStream, bufferSize: 81920, cancellationToken: resultOptions.CancellationToken);
            await outputStream.FlushAsync(resultOptions.CancellationToken);
            outputStream.Seek(0, SeekOrigin.Begin);
            if (resultOptions.CloseInputStream)
                inputStream.Close();
            if (resultOptions.CloseOutputStream)
                outputStream.Close();
        }
        finally
        {
            // GZipStream is created without leaveOpen, so disposing it here also closes the
            // compressed input whatever CloseInputStream says.
            await decompressionStream.DisposeAsync();
        }
    }


    /// <summary>
    /// Zstd uses level 4, and an unknown algorithm throws ArgumentException. Closing the
    /// compression stream leaves the output open, as Zstd does, so CompressAsync can read its
    /// length and CloseOutputStream decides.
    /// </summary>
    public Stream CreateCompressionStream(Stream outputStream, CompressionAlgorithm algorithm)
        => algorithm switch
        {
            CompressionAlgorithm.GZip => new GZipStream(outputStream, CompressionMode.Compress, leaveOpen: true),
            CompressionAlgorithm.Zstd => new CompressionStream(outputStream, new ZstdNet.CompressionOptions(4)),
            CompressionAlgorithm.Lz4 => LZ4Stream.Encode(outputStream, leaveOpen: true),
            _ => throw new ArgumentException()
        };

    /// <summary>
    /// Selects the decoder for the algorithm; an unknown algorithm throws ArgumentException.
    /// </summary>
    public Stream CreateDecompressionStream(Stream compressedContentStream, CompressionAlgorithm algorithm)
        => algorithm switch
        {
            CompressionAlgorithm.GZip => new GZipStream(compressedContentStream, CompressionMode.Decompress),
            CompressionAlgorithm.Zstd => new DecompressionStream(compressedContentStream),
            CompressionAlgorithm.Lz4 => LZ4Stream.Decode(compressedContentStream),
            _ => throw new ArgumentException()
        };
}
