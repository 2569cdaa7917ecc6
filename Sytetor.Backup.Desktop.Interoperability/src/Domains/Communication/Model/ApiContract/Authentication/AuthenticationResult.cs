namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;

/// <summary>
/// Auth result returned from api gateway
/// </summary>
public enum AuthenticationResult : int
{
    /// <summary>
    /// Authentication succeeded
    /// </summary>
    Success = 200,

    /// <summary>
    /// The email or password is incorrect 
    /// </summary>
    EmailOrPasswordIsInCorrect = 40101,

    /// <summary>
    /// Selected role not found in user's roles
    /// </summary>
    SelectedRoleNotFound = 40102,

    /// <summary>
    /// OTP option is required True
    /// </summary>
    OtpRequired = 40103
}
