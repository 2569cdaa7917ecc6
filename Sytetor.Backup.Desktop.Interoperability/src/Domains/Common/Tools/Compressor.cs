/*
 * Declares a choice of GZip, Zstd or LZ4 and a compressor component contract for the common
 * context. It has asynchronous compress and decompress calls configured through a
 * CompressionOptions delegate, plus factories that wrap a stream for a given algorithm.
 */
using ZstdNet;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

using Context;
using Base.Encapsulation.Component;
using K4os.Compression.LZ4;
using K4os.Compression.LZ4.Streams;
using System.IO;
using System.IO.Compression;

public enum CompressionAlgorithm
{
    GZip,
    Zstd,
    Lz4
}

/// <summary>
/// Stream Compressor
/// </summary>
public interface IStreamCompressor : IComponent<ICommonContext>
{
    /// <summary>
    /// One overload returns a new stream holding the result. The other writes into the caller's
    /// output stream and returns a long.
    /// </summary>
    Task<Stream> CompressAsync(Stream inputStream, Action<CompressionOptions> optionsConfigurator);
    Task<long> CompressAsync(Stream inputStream, Stream outputStream, Action<CompressionOptions> optionsConfigurator);
    Task<Stream> DecompressAsync(Stream inputStream, Action<CompressionOptions> optionsConfigurator);
    Task DecompressAsync(Stream inputStream, Stream outputStream, Action<CompressionOptions> optionsConfigurator);

    public Stream CreateCompressionStream(Stream outputStream, CompressionAlgorithm algorithm);
    public Stream CreateDecompressionStream(Stream compressedContentStream, CompressionAlgorithm algorithm);
}
