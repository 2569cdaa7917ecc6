/*
 * Whether the application runs online or offline. Online is the zero default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum RunningMode
{
  Online,
  Offline
}
