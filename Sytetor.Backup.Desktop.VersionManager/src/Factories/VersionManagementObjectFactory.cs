/*
 * Creates the VersionInfo records that say where a file's next version and its signature go. A
 * base version either points at the file itself or at a copy in the temp folder, while any other
 * version type goes to a temp .delta file. Signatures sit under the workspace Signatures folder,
 * keyed by file Id. The stream overload starts from the path-based record, switches it to
 * Generated content, and swaps the signature path for supplied streams plus an optional content
 * generator.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.VersionManager.Factories;

public class VersionManagementObjectFactory : ObjectFactory, IVersionManagementObjectFactory
{
    /// <summary>
    /// 1 GiB, i.e. 1,073,741,824 bytes.
    /// </summary>
    private const long MaxFileSizeForDirectVersioningL = 1024 * 1024 * 1024L;

    public VersionInfo CreateVersionObject(File file, VersionType versionType,
        VersionContentType contentType = VersionContentType.Path)
    {
        return new VersionInfo
        {
            ContentType = contentType,
            VersionHash = null,
            VersionType = versionType,
            SignaturePath = Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures", $"{file.Id}.sig"),
            VersionPath = versionType == VersionType.Base ? (file.ManagedType == Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.DatabaseBackup ||
                                       new FileInfo(file.Path).Length > MaxFileSizeForDirectVersioningL) ? file.Path :
                Path.Join(IRuntimeInfo.TempFolderPathS, $"{file.Id}.copy") :
            Path.Join(IRuntimeInfo.TempFolderPathS, $"{file.Id}.delta")
        };
    }

    public VersionInfo CreateVersionObject(File file, VersionType versionType, StreamBase versionStream,
        StreamBase signatureStream, long realLength, Guid? uuid = null, int versionNumber = 0, Func<Stream, Stream, CancellationToken, Task<long>> backupContentGenerator = null)
    {
        var pendingVersionHistory = CreateVersionObject(file, versionType, VersionContentType.Generated);
        pendingVersionHistory.VersionStream = versionStream;
        // The length comes from the stream and is 0 when no stream is given.
        pendingVersionHistory.VersionLength = versionStream != null ? versionStream.Length : 0;
        pendingVersionHistory.RealLength = realLength;
        pendingVersionHistory.SignatureStream = signatureStream;
        // The signature travels as SignatureStream, so the path set by the first overload is
        // cleared.
        pendingVersionHistory.SignaturePath = null;
        pendingVersionHistory.Uuid = uuid;
        pendingVersionHistory.VersionNumber = versionNumber;
        pendingVersionHistory.VersionContentGenerator = backupContentGenerator;
        return pendingVersionHistory;
    }

    public string SignaturesLocation => Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures");
}
