/*
 * Pairs a file version's number with its date, as a plain data holder.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class FileVersion
    {
        public int VersionNumber { get; set; }

        public DateTime VersionDate { get; set; }
    }
}
