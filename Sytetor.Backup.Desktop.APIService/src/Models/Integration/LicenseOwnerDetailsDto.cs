/*
 * Holds a license owner's provider, two keys and personal contact details for exchange over the
 * API.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Integration;

public class LicenseOwnerDetailsDto
{
    /// <summary>
    /// Nullable, so a request may omit the license provider entirely.
    /// </summary>
    public LicenseProvider? LicenseProvider { get; set; }
    /// <summary>
    /// The null! initializers only silence nullable warnings, so these strings stay null until a
    /// caller assigns them.
    /// </summary>
    public string MasterKey { get; set; } = null!;
    public string SecondaryKey { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string Surname { get; set; } = null!;
    public string EmailAddress { get; set; } = null!;
}
