/*
 * One license with status, renewal and demo flags, a start date, its definition and timestamps.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;

public class LicenseItemInfo
{
    public long Id { get; set; }
    public bool AutoRenewal { get; set; }
    public LicenseStatus Status { get; set; }
    public DateTime StartDate { get; set; }
    /// <summary>
    /// Nullable, so a license can have no expiry date.
    /// </summary>
    public DateTime? ExpireDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDemo { get; set; }
    public LicenseDefinitionInfo Definition { get; set; }
}
