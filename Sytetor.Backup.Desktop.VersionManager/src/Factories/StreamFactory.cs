/*
 * Opens file streams for reading, creating or appending, and the requested FileStreamType decides
 * how each one is opened. Reads of .pst files go through the VSS helper instead of the file
 * system. Other reads use TryOpenFile with options that wait on locks and fall back to a snapshot.
 * CreateHashedStream wraps any of these streams in a HashedStream.
 */
using System;
using System.IO;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

namespace Sytetor.Backup.Desktop.VersionManager.Factories;

public class StreamFactory : IStreamFactory
{
    private readonly IVSSHelper _vssHelper;

    public StreamFactory(IVSSHelper vssHelper)
    {
        _vssHelper = vssHelper;
    }

    public Stream CreateFileStream(string path, FileStreamType type, bool overwrite = false)
    {
        // ToLower makes the extension check case-insensitive, so "Mail.PST" also matches. Only
        // OpenRead is diverted; writes to a .pst go through the switch below.
        if (path.ToLower().EndsWith(".pst") && type == FileStreamType.OpenRead) return _vssHelper.OpenFile(path);

        Stream stream;
        switch (type)
        {
            case FileStreamType.OpenRead:
                stream = path.TryOpenFile(options =>
                {
                    options.FileAccess = FileAccess.Read;
                    // The casts equal FileShare.Read (1) and FileShare.Read | FileShare.Write (3).
                    // The wider share, which lets others keep the file open for writing, applies
                    // when the extension supports live sync.
                    options.FileShare = (FileShare)(FileSystemExtensions.DoesSupportLiveSync(Path.GetExtension(path))
                        ? 1 | 2
                        : 1);
                    options.WaitIfLocked = true;
                    options.UseASnapshotIfFails = true;
                });
                break;
            case FileStreamType.CreateWrite:
                // With overwrite false, FileMode.CreateNew throws IOException if the file exists;
                // with true, FileMode.Create truncates it.
                stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew,
                    FileAccess.ReadWrite);
                break;
            case FileStreamType.AppendWrite:
                stream = new FileStream(path, FileMode.Append, FileAccess.Write);
                break;
            default:
                throw new NotImplementedException("Unsupported stream type");
        }

        return stream;
    }

    public HashedStream CreateHashedStream(string path, FileStreamType type, bool overwrite = false)
    {
        return new HashedStream(CreateFileStream(path, type, overwrite));
    }
}
