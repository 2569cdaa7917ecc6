namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

/// <summary>
/// Version create error code
/// </summary>
public enum VersionCreateErrorCode
{
    /// <summary>
    /// Server error codes returned when creating a version fails. The values must match the server.
    /// </summary>
    BaseIsNotInstalled = 40346,
    ShiftIsNotInstalled = 40347
}
