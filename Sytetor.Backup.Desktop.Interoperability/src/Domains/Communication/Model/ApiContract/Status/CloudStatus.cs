/*
 * Names cloud status codes 1 through 16, declared from highest value to lowest; the order of
 * declaration does not change the values.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status;

public enum CloudStatus
{
    waiting_signature_upload = 16,
    LocalBackupCreated = 15,
    VersionForLocalBackupCreated = 14,
    in_progress = 13,
    archived = 12,
    first_mission_expected = 11,
    disabled = 10,
    running = 9,
    failed = 8,
    success = 7,
    canceled = 6,
    trashed = 5,
    deleted = 4,
    passive = 3,
    active = 2,
    waiting_upload = 1
}
