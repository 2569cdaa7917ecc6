/*
 * Names seven file states with explicit values 1 through 7.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

public enum FileStatusInfo
{
    WaitingUpload = 1,
    Active = 2,
    Passive = 3,
    Deleted = 4,
    Archived = 5,
    InProcess = 6,
    Canceled = 7
}
