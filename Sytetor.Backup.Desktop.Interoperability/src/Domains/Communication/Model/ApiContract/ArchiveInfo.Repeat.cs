/*
 * Describes an archive: identity, creator, status as both an id and a Lookup, a finish flag, its
 * root folder and file progress counters. Uuid is a string here, while ArchiveItemInfo uses Guid?.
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
        /// <summary>
        /// CurrentFile and TotalFile are plain integers; nothing here checks that CurrentFile stays
        /// within TotalFile.
        /// </summary>
        public int CurrentFile { get; set; }
        public int TotalFile { get; set; }
    }
}
