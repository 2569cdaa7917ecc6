namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware;

/// <summary>
/// Defines ransomware extension types
/// </summary>
public enum RansomWareExtensionType
{
    /// <summary>
    /// Safe file extension
    /// </summary>
    Safe = 0,

    /// <summary>
    /// Suspicious file extension
    /// </summary>
    Suspicious = 1,

    /// <summary>
    /// Detected extension
    /// </summary>
    Detected = 2,
}
