/*
 * Settings for one compression or decompression call. Propagate copies every setting onto another
 * instance, which lets one instance serve as the configurator delegate for a further call.
 */
using System.IO.Compression;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

public class CompressionOptions
{
    public CompressionAlgorithm Algorithm { get; set; } = CompressionAlgorithm.Zstd;
    public bool CloseInputStream { get; set; } = true;
    public bool CloseOutputStream { get; set; } = true;
    public CancellationToken CancellationToken { get; set; }

    public void Propagate(CompressionOptions target)
    {
        target.Algorithm = Algorithm;
        target.CloseInputStream = CloseInputStream;
        target.CloseOutputStream = CloseOutputStream;
        target.CancellationToken = CancellationToken;
    }
}
