using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Octodiff.Core;
using Octodiff.Diagnostics;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;

/// <summary>
/// Provides a wrapper around Octodiff to generate signatures, diffs, and files from diffs.
/// </summary>
public class OctoDiffWrapper : IBinaryDiff
{
    /// <summary>
    /// Creates a signature for the given file.
    /// </summary>
    public Task CreateSignatureAsync(Stream inputStream, Stream outputStream, CancellationToken ct = default)
    {
        // Runs synchronously, so the returned task is already complete and ct is never observed.
        var builder = new SignatureBuilder();

        var signatureWriter = new SignatureWriter(outputStream);

        // Reads the whole input and writes the signature to outputStream. The caller owns and
        // disposes both streams.
        builder.Build(inputStream, signatureWriter);

        return Task.CompletedTask;
    }


    /// <summary>
    /// Creates a diff file using the specified unmodified signature and next version files.
    /// </summary>
    /// <param name="file"></param>
    /// <param name="versionType"></param>
    /// <param name="newFile"></param>
    /// <param name="compareFile"></param>
    /// <param name="output"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public Task CreateDiffAsync(File file, VersionType versionType, Stream newFile, Stream compareFile, Stream output, CancellationToken ct = default)
    {
        
        var builder = new DeltaBuilder();
        
        var deltaWriter = new BinaryDeltaWriter(output);

        var progressReporter = newFile.Length > 2147483648L ? 
            NullProgressReporter.Instance : (IProgressReporter)NullProgressReporter.Instance;
        
        // compareFile must hold a signature written by CreateSignatureAsync, not the earlier
        // file's raw contents.
        var signatureReader = new SignatureReader(compareFile, progressReporter);

        builder.BuildDelta(newFile, signatureReader, deltaWriter);
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates a file using the provided delta, unmodified, files.
    /// </summary>
    public Task CreateFileFromDiffAsync(Stream oldFile, Stream diffFile, Stream output, CancellationToken ct = default)
    {
        // The hash check stays on, so applying a delta to a different base file fails instead of
        // producing a wrong file.
        var applier = new DeltaApplier() { SkipHashCheck = false };

        var binaryDeltaReader = new BinaryDeltaReader(diffFile, new NullProgressReporter());

        // oldFile must be the version whose signature the delta was built against.
        applier.Apply(oldFile, binaryDeltaReader, output);
        
        return Task.CompletedTask;
    }
}
