/*
 * A USN file with its status and version history. Versions holds the full list. LastVersion,
 * LastActiveVersion and LastBase each hold a single FileVersionInfo. Shifts and Bases hold
 * separate lists of the same type. Nothing here keeps these collections consistent with one
 * another.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnFileApiContract
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Uuid { get; set; }
        public long BackupItemId { get; set; }
        public string Path { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public int StatusId { get; set; }
        public IEnumerable<FileVersionInfo> Versions { get; set; }
        public FileVersionInfo LastVersion { get; set; }
        public FileVersionInfo LastActiveVersion { get; set; }
        public FileVersionInfo LastBase { get; set; }
        public IEnumerable<FileVersionInfo> Shifts { get; set; }
        public IEnumerable<FileVersionInfo> Bases { get; set; }

    }
}
