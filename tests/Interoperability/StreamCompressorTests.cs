/*
 * Tests the stream compressor's round trips for GZip, Zstd and Lz4, its default algorithm and the
 * length it returns, and its failure when content is decompressed with another algorithm. Two
 * further tests cover how the stream wrapper reports its close and which total the transfer
 * monitor's write hook receives. Each compressor is built from a fresh Autofac container whose
 * only registration is a proxy context. The sample content is 5000 repetitive text lines, so the
 * tests can require every algorithm to shrink it.
 */
using System.Reflection;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

public class StreamCompressorTests
{
    /// <summary>
    /// The compressor only needs a context to be resolvable; it never reads it.
    /// </summary>
    public class UnusedContext : DispatchProxy
    {
        /// <summary>
        /// Every call on the proxy returns null; no member of the interface is implemented.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => null;
    }

    private static DefaultStreamCompressor CreateCompressor()
    {
        var builder = new ContainerBuilder();
        // DispatchProxy.Create builds an ICommonContext whose calls all go to
        // UnusedContext.Invoke.
        builder.RegisterInstance(DispatchProxy.Create<ICommonContext, UnusedContext>()).As<ICommonContext>();
        return new DefaultStreamCompressor(builder.Build());
    }

    private static byte[] SampleContent() =>
        System.Text.Encoding.UTF8.GetBytes(string.Join('\n', Enumerable.Range(0, 5000).Select(line => $"line {line}: backup content")));

    [Theory]
    [InlineData(CompressionAlgorithm.GZip)]
    [InlineData(CompressionAlgorithm.Zstd)]
    [InlineData(CompressionAlgorithm.Lz4)]
    public async Task CompressedContentDecompressesToTheOriginal(CompressionAlgorithm algorithm)
    {
        var compressor = CreateCompressor();
        var original = SampleContent();

        var compressed = await compressor.CompressAsync(new MemoryStream(original), options => options.Algorithm = algorithm);
        Assert.True(compressed.Length < original.Length);

        // Rewound so the decompressor reads the compressed bytes from the start.
        compressed.Seek(0, SeekOrigin.Begin);
        // The cast requires the result to be a MemoryStream, and ToArray then returns all of its
        // bytes whatever its position.
        var decompressed = (MemoryStream)await compressor.DecompressAsync(compressed, options => options.Algorithm = algorithm);

        Assert.Equal(original, decompressed.ToArray());
    }

    [Fact]
    public async Task DefaultAlgorithmIsZstd_AndTheCompressedLengthIsReturned()
    {
        var compressor = CreateCompressor();
        var output = new MemoryStream();

        // No algorithm is set, so the default applies. CloseOutputStream false keeps output open,
        // so its Length can be read and it can be decompressed afterwards.
        var length = await compressor.CompressAsync(new MemoryStream(SampleContent()), output, options => options.CloseOutputStream = false);

        Assert.Equal(output.Length, length);
        output.Seek(0, SeekOrigin.Begin);
        var decompressed = new MemoryStream();
        // Decoding explicitly with Zstd and getting the original back is what shows that Zstd is
        // the default.
        await compressor.CreateDecompressionStream(output, CompressionAlgorithm.Zstd).CopyToAsync(decompressed);
        Assert.Equal(SampleContent(), decompressed.ToArray());
    }

    [Fact]
    public void StreamBase_ClosedAfterARead_ClosesTheInnerStreamAndReportsSuccess()
    {
        // Gives the static central logger a null logger when none is set, before a StreamBase is
        // built.
        if (IRuntimeInfo.CentralLoggerS is null)
            IRuntimeInfo.SetCentralLoggerS(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
        var inner = new MemoryStream(SampleContent());
        var stream = new StreamBase(inner);
        ActivityStatus? reported = null;
        // Records the last status the stream reports through its event.
        stream.StatusChangedAsync += (_, status, _) => { reported = status; return Task.CompletedTask; };

        Assert.Equal(100, stream.Read(new byte[100], 0, 100));
        // Closing after only 100 bytes are read still reports Successful, and the inner stream is
        // closed too, as CanRead false shows.
        stream.Close();

        Assert.True(stream.IsClosed);
        Assert.Equal(ActivityStatus.Successful, reported);
        Assert.False(inner.CanRead);
    }

    [Fact]
    public async Task WriteAmountHook_ReceivesTheWrittenTotal_NotTheReadTotal()
    {
        var monitor = new DataTransferMonitor();
        long? hookInput = null;
        // The hook's return value of 5 is not checked; only its input is recorded.
        monitor.AlterWrittenDataAmountAsync = total => { hookInput = total; return Task.FromResult(5L); };

        await monitor.ExecuteStatisticalProcess(DataTransferStatisticsType.Read, () => Task.FromResult(100));
        await monitor.ExecuteStatisticalProcess(DataTransferStatisticsType.Write, () => Task.FromResult(5));

        // Expecting 0 rather than 100 shows that the hook gets the written total, which the
        // 100-byte read did not raise.
        Assert.Equal(0, hookInput);
    }

    [Fact]
    public async Task ContentIsNotReadableWithAnotherAlgorithm()
    {
        var compressor = CreateCompressor();
        var compressed = await compressor.CompressAsync(new MemoryStream(SampleContent()), options => options.Algorithm = CompressionAlgorithm.Zstd);
        compressed.Seek(0, SeekOrigin.Begin);

        // Zstd output read as GZip must throw. ThrowsAnyAsync accepts any exception type, so the
        // test fixes no particular one.
        await Assert.ThrowsAnyAsync<Exception>(() => compressor.DecompressAsync(compressed, options => options.Algorithm = CompressionAlgorithm.GZip));
    }
}
