/*
 * Separates an installation made from scratch from a reinstall.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
public enum InstallationType
{
    FromScratch,
    Reinstall
}
