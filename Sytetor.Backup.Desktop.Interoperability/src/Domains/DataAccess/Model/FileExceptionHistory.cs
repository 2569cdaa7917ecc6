/*
 * A logged exception tied to a file. It keeps the path, a description, an exception type and the
 * time it was created.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class FileExceptionHistory : BaseEntity<long>
    {

        /// <summary>
        /// The parameterless constructor lets EF Core build instances when reading rows.
        /// </summary>
        public FileExceptionHistory()
        {

        }

        /// <summary>
        /// Stamps CreatedDate with local DateTime.Now, not UTC, at the moment the record is built.
        /// </summary>
        public FileExceptionHistory(long fileId, string path, string description, FileExpcetionType type)
        {
            FileId = fileId;
            Path = path;
            Description = description;
            Type = type;
            CreatedDate = DateTime.Now;
        }

        /// <summary>
        /// Nullable, so a record can exist without pointing at a stored file.
        /// </summary>
        public long? FileId { get; set; }

        public virtual File File { get; set; }

        public string Path { get; set; }

        public string Description { get; set; }

        public FileExpcetionType Type { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
