/*
 * Identifies a download operation by a UUID string and a numeric type id, both bound by their own
 * names.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File
{
    public class FileDownloadOperationInfo
    {
        public string Uuid { get; set; }
        public int TypeId { get; set; }
    }
}
