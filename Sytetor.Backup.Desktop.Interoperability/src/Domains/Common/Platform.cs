/*
 * Operating systems the application tells apart, passed with the version when building a
 * heartbeat.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common;

public enum Platform
{
  Windows,
  Linux,
  MacOs,
  Other
}
