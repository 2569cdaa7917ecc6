/*
 * Holds the base addresses the API clients build their URLs from, as public mutable static fields
 * with hosted defaults. The static constructor runs before any of these fields is first read, so
 * an override from the environment variable is seen by every reader.
 */
namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public static class Constants
{
    public static string ServerBase = "https://api.service.example/";
    public static string BackupBaseAddress = "https://api.service.example/product/v1/";
    public static string SecurityBaseAddress = "https://api.service.example/";
    public static string OrganizationBaseAddress = "https://api.service.example/";
    public static string StreamApiBaseAddress = "https://stream2.service.example/";
    public static string DMSApiBaseAddress = "https://api.service.example/dms/v1/";
    public static string LicenseValidationBaseAddress = "https://api.service.example/";
    public static string UsnStreamApiBaseAddress = "https://usn-stream.service.example/usn/v1/";
    public static string UsnStreamUploadApiBaseAddress = "https://usn-upstream.service.example/usn/v1/";
    public static string NotificationBaseAddress = "https://api.service.example/";
    public static string PublicStreamingBaseAddress = "https://public-stream2.service.example/public-stream/";

    /// <summary>
    /// SYTETOR_CLOUD_BASE_URL (e.g. http://127.0.0.1:6800/), when set, points every address at that
    /// one host, each service under its own path.
    /// </summary>
    static Constants()
    {
        // An unset or empty variable leaves every default untouched.
        if (Environment.GetEnvironmentVariable("SYTETOR_CLOUD_BASE_URL") is not { Length: > 0 } url) return;
        // Trimming then appending gives exactly one trailing slash, whether the value ended with
        // none, one or several.
        var root = url.TrimEnd('/') + "/";
        // Services whose default address has no path all share the bare root.
        ServerBase = SecurityBaseAddress = OrganizationBaseAddress = StreamApiBaseAddress = LicenseValidationBaseAddress = NotificationBaseAddress = root;
        BackupBaseAddress = root + "product/v1/";
        DMSApiBaseAddress = root + "dms/v1/";
        // By default the two USN addresses are separate hosts; under the override they become one
        // identical address.
        UsnStreamApiBaseAddress = UsnStreamUploadApiBaseAddress = root + "usn/v1/";
        PublicStreamingBaseAddress = root + "public-stream/";
    }
}
