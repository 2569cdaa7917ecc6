/*
 * Local resource problem flags. Ok is zero, meaning no flag is set, and low disk space is bit
 * 0x01.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

[Flags]
public enum LocalResourcesStatus
{
  Ok = 0x00,
  NoEnoughFreeSpaceOnDisk = 0x01,
}
