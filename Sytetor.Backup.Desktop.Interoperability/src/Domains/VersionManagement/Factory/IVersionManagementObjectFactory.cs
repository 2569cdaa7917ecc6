/*
 * Factory contract for building VersionInfo objects from a stored file. One overload takes only
 * the version and content type; the other fills in version and signature streams, real length, an
 * optional UUID, a version number and a content generator delegate.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory
{
    public interface IVersionManagementObjectFactory : IObjectFactory
    {
        VersionInfo CreateVersionObject(File file, VersionType versionType, VersionContentType contentType = VersionContentType.File);

        VersionInfo CreateVersionObject(File file, VersionType versionType, StreamBase versionStream, StreamBase signatureStream, long realLength, Guid? uuid = null, int versionNumber = 0, Func<Stream, Stream, CancellationToken, Task<long>>? backupContentGenerator = null);

        /// <summary>
        /// Default interface member: implementers get a Signatures folder under the shared
        /// workspace path unless they override it.
        /// </summary>
        string SignaturesLocation => Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures");
    }
}
