/*
 * A data holder that pairs an upload task with the version ready event of the file whose content
 * it uploads, so both travel together to the upload handler.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Synchronization.Models;

public class UploadQueueItem
{
    public VersionReadyEvent VersionReadyEvent { get; set; }
    public UploadTask UploadTask { get; set; }
}
