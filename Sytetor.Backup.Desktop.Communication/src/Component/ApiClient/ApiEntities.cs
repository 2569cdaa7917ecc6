/*
 * Declares enums shared by the API client component: body data formats, outcomes of call
 * prioritization, a bit set of request switches, and result codes of API calls.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;

namespace Sytetor.Backup.Desktop.Communication.Component.ApiClient;

public enum DataFormat
{
    Json,
    Xml,
    None
}

public enum ApiCallPrioritizationResult
{
    AllowAndLeaveCurrent,
    AllowAndMaskCurrent,
    AllowAndReplaceCurrent,
    WaitForCurrent,
    WaitForCurrentAndEasingPeriod,
    WaitForMinimumFrequency,
    Disallow
}

/// <summary>
/// Bit flags meant to be combined with |; each named member is a single bit except Default, and no
/// member takes 0x8 or 0x20.
/// </summary>
[Flags]
internal enum Booleans : uint
{
    AllowAutoRedirect = 0x00000001,
    AllowWriteStreamBuffering = 0x00000002,
    ExpectContinue = 0x00000004,
    ProxySet = 0x00000010,
    UnsafeAuthenticatedConnectionSharing = 0x00000040,
    IsVersionHttp10 = 0x00000080,
    SendChunked = 0x00000100,
    EnableDecompression = 0x00000200,
    IsTunnelRequest = 0x00000400,
    IsWebSocketRequest = 0x00000800,
#pragma warning disable CA1069 // Enums values should not be duplicated
    /// <summary>
    /// Adds no bit of its own: 0x1 | 0x2 | 0x4 = 0x7, so Default.HasFlag(AllowAutoRedirect) is
    /// true.
    /// </summary>
    Default = AllowAutoRedirect | AllowWriteStreamBuffering | ExpectContinue,
#pragma warning restore CA1069 // Enums values should not be duplicated
}

/// <summary>
/// Ok is the first member and so equals 0, the enum's default value.
/// </summary>
public enum ApiResult
{
    Ok,
    NotFound,
    NoLicense,
    LicenseExpired,
    QuotaFull,
    InternalError,
    Forbidden,
    VerificationFailed,
    InvalidToken,
    TokenExpired,
    Conflict,
    ConnectionError,
    InstallationRemoved,
    Unexpected
}
