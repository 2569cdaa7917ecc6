/*
 * Same names and values as the Policy contract enum; IAccountPolicy uses this one.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

public enum EmailBackupMethod
{
    Manual = 0,
    Automatic = 1
}
