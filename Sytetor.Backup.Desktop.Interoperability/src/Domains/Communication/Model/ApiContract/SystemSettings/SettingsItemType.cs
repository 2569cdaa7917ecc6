namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.SystemSettings;

/// <summary>
/// Cloud side settings item type
/// </summary>
public enum SettingsItemType
{
    /// <summary>
    /// Os (global) installation limit count
    /// </summary>
    os_installation_limit = 0
}
