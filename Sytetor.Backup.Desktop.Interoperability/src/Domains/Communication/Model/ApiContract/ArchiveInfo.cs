/*
 * Archive record holding its ids, creator, status as both an optional id and a Lookup object, a
 * finish flag, the root folder, and current and total file counters.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ArchiveInfo
    {
        public long Id { get; set; }

        public string Uuid { get; set; }

        public long? InstallationId { get; set; }

        public long CreatedBy { get; set; }

        public long? StatusId { get; set; }

        public bool IsFinish { get; set; }

        public ArchiveFolderInfo Folder { get; set; }

        public Lookup Status { get; set; }

        public int CurrentFile { get; set; }

        public int TotalFile { get; set; }
    }
}
