/*
 * Quota levels from Ok through LowOnQuota to NoQuota. Ok is the zero default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum CloudServiceQuotaStatus
{
  Ok,
  LowOnQuota,
  NoQuota
}
