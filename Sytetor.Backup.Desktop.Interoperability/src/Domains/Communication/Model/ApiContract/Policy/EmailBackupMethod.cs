/*
 * Email backup method for the policy contract: manual 0, automatic 1.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;

public enum EmailBackupMethod
{
    Manual = 0,
    Automatic = 1,
}
