namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;

/// <summary>
/// Cloud service activity
/// </summary>
public enum CloudActivity
{
    /// <summary>
    /// Upload part for sql full version and file full version
    /// </summary>
    PartUpload,
}
