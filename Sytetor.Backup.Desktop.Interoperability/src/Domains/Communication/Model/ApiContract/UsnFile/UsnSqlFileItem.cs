/*
 * A SQL backup file with its database, SQL, task and server names, the latest version and the full
 * version list.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnSqlFileItem
    {
        public int Id { get; set; }
        public int FileId { get; set; }
        public string DbName { get; set; }
        public string SqlName { get; set; }
        public string TaskName { get; set; }
        public string ServerAddress { get; set; }
        public UsnSqlFilVersion LastVersion { get; set; }
        public List<UsnSqlFilVersion> Versions { get; set; }
    }
}
