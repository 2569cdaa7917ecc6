namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Represents the states that account policy can take
/// </summary>
public enum AccountPolicyStatus
{
    /// <summary>
    /// Active
    /// </summary>
    Active = 0,

    /// <summary>
    /// Deactive
    /// </summary>
    Deactive = 1
}
