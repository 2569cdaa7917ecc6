using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Upload
{
    public interface IFileUploaderFactory
    {
        /// <summary>
        /// Picks an uploader from file length and part size; versioning type defaults to
        /// Normal when not given.
        /// </summary>
        IFileUploader CreateFileUploader(long fileLength, long partSize, FileVersioningType versioningType=FileVersioningType.Normal);
        
    }
}
