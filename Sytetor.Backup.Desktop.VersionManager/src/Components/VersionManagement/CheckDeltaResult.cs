namespace Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;

/// <summary>
/// Represents the differentiation of the version difference.
/// </summary>
public enum CheckDeltaResult
{
    /// <summary>
    /// If it is lower than the backup size, it is the ok result.
    /// </summary>
    Ok,
    /// <summary>
    /// If it is higher than the backup size, it is the base result.
    /// </summary>
    Base,
    /// <summary>
    /// If the initial versions are different, it is the shift result.
    /// </summary>
    Shift
}
