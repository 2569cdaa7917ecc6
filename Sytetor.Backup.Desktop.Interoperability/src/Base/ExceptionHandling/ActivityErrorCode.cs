/*
 * Named activity error codes; each member's number is set explicitly, not by its position.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;

public enum ActivityErrorCode
{
    UnauthorizedCustom = 40301,
    NoQuota = 40340,
    NotViewable = 40306,
    NotDeletable = 40308,
    InstallationDeactivated = 40344,
}
