/*
 * One file version queued for restore under a restore task. It holds flags for processed and
 * succeeded and a retry count.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class RestoreData : BaseEntity<long>
    {
        public virtual File File { get; set; }
        public bool Processed { get; set; }
        public bool Succeded { get; set; }
        public long VersionNumber { get; set; }
        public int RetryCount { get; set; }
        public long RestoreTaskId { get; set; }
    }
}
