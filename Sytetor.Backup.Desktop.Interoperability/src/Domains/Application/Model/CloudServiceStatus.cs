/*
 * Reachability of the cloud service. Offline comes first, so a default value reads as Offline.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum CloudServiceStatus
{
  Offline,
  Online
}
