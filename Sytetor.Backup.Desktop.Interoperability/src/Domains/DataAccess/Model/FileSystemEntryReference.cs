using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    /// <summary>
    /// Path and name shared by every file system entity. Their orders 2 and 3 fall between Type and
    /// Extension in the subclass.
    /// </summary>
    public class FileSystemEntryReference : BaseEntity<long>
    {
        // Maps to: string FullName { get; set; }
        [Column(Order = 2)]
        public string Path { get; set; }

        // Maps to: string Name { get; set; }
        [Column(Order = 3)]
        public string Name { get; set; }
    }
}
