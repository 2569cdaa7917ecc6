/*
 * Base record shared by archive files and folders: ids, name, path, status, creator, timestamps
 * and a cloud id. Uuid, InstallationId, StatusId, CreatedBy and DeletedAt are nullable, but
 * CreatedAt and UpdatedAt are not.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ArchiveItemInfo
    {
        public long Id { get; set; }
        public Guid? Uuid { get; set; }
        public long? InstallationId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long? StatusId { get; set; }
        public long? CreatedBy { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Points back to an ArchiveInfo, whose Folder property points at an item, so object graphs
        /// can reference each other both ways.
        /// </summary>
        public ArchiveInfo Archive { get; set; }
        public long CloudId { get; set; }
    }
}
