/*
 * Extends GetVersionReadyEvent with a nullable operation id and the local version information.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class VersionReadyEvent : GetVersionReadyEvent
    {
        public string? OperationId { get; set; }
        public VersionInfo LocalVersionInfo { get; set; }
    }
}
