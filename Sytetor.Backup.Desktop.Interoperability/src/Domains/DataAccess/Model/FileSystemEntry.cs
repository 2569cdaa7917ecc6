using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using System.ComponentModel.DataAnnotations.Schema;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    // Imitates FileSystemInfo | Entity used to store the file(s) and folder(s) in the file system. It contains the path, type, size (in bytes), and creation/modification datetime of the file or folder.
    public class FileSystemEntry : FileSystemEntryReference
    {
        /// <summary>
        /// Column Order numbers run across the class hierarchy: 1 and 4-8 here, 2-3 in the
        /// reference base, 9-16 in ManagedFileSystemEntry, and 17 onward in File and Folder. New
        /// columns need an unused number.
        /// </summary>
        [Column(Order = 1)]
        public virtual FileSystemEntryType Type { get; set; }

        /// <summary>
        /// Virtual so that Folder can override it as unmapped.
        /// </summary>
        [Column(Order = 4)]
        public virtual string Extension { get; set; }

        /// <summary>
        /// Size in bytes. Folder does not map this column.
        /// </summary>
        [Column(Order = 5)]
        public virtual long Length { get; set; }

        // Maps to: string CreationTimeUtc { get; set; }
        [Column(Order = 6)]
        public virtual DateTime CreatedAt { get; set; }

        // Maps to: string LastWriteTimeUtc { get; set; }
        [Column(Order = 7)]
        public virtual DateTime? ModifiedAt { get; set; }

        // Maps to: string DeletedAt { get; set; }
        [Column(Order = 8)]
        public virtual DateTime? DeletedAt { get; set; }
    }
}
