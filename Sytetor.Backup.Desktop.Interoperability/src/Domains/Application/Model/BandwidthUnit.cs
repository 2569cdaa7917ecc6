/*
 * Bandwidth units with explicit values. Because bps is -1, Kbps is zero and is the enum's default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum BandwidthUnit
{
  bps = -1,
  Kbps = 0,
  Mbps = 1,
  Gbps = 2,
  Bps = 3,
  GBps = 4,
  MBps = 5,
  KBps = 6
}
