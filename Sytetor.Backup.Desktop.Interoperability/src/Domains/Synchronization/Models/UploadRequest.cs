/*
 * Describes one upload: an operation id, the data-access file, its version and signature paths, a
 * hash and the version length.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class UploadRequest
    {
        public string OperationId { get; set; }

        public File File { get; set; }

        public string VersionPath { get; set; }

        public string Hash { get; set; }

        public string SignaturePath { get; set; }

        public long VersionLength { get; set; }
    }
}
