using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    /// <summary>
    /// Entity used to store the history of changes to a file.
    /// </summary>
    [Index(nameof(FileId))]
    [Index(nameof(ChangeDate))]
    public class FileHistory : BaseEntity<long>
    {
        /// <summary>
        /// The id of the file that this record is related to.
        /// </summary>
        public long FileId { get; set; }

        /// <summary>
        /// Indexed on its own so history can be queried by date without a file filter. FileId has
        /// no navigation here.
        /// </summary>
        public DateTime ChangeDate { get; set; }

        public FileSystemChangeTypes ChangeType { get; set; }
    }
}
