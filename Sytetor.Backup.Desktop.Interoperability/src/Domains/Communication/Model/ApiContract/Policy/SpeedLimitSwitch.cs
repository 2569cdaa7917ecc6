namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;

/// <summary>
/// Speed limit switch
/// </summary>
public enum SpeedLimitSwitch
{
    /// <summary>
    /// Limited
    /// </summary>
    Limited = 0,
    /// <summary>
    /// Unlimited
    /// </summary>
    Unlimited = 1
}
