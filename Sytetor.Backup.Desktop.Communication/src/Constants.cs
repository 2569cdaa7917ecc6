/*
 * Holds the base addresses the API clients build their requests from. The fields are public,
 * static and assignable, so any caller can repoint a service at run time. AuthenticationApiClient
 * uses SecurityBaseAddress both as its base address and as a prefix for exact URIs.
 */
namespace Sytetor.Backup.Desktop.Communication
{
    public static class Constants
    {
        public static string ServerBase = "https://api.cloudvendor.example/";
        public static string BackupBaseAddress = "https://api.cloudvendor.example/product/v1/";
        /// <summary>
        /// Concatenated directly with paths such as "security/v2/auth/login", so it must keep its
        /// trailing slash.
        /// </summary>
        public static string SecurityBaseAddress = "https://api.cloudvendor.example/";
        public static string OrganizationBaseAddress = "https://api.cloudvendor.example/";
        public static string StreamApiBaseAddress = "https://stream2.cloudvendor.example/";
        public static string DMSApiBaseAddress = "https://api.cloudvendor.example/dms/v1/";
        public static string LicenseValidationBaseAddress = "https://api.cloudvendor.example/";
        public static string UsnStreamApiBaseAddress = "https://usn-stream.cloudvendor.example/usn/v1/";
        public static string UsnStreamUploadApiBaseAddress = "https://usn-upstream.cloudvendor.example/usn/v1/";
        public static string NotificationBaseAddress = "https://api.cloudvendor.example/";
        public static string PublicStreamingBaseAddress = "https://public-stream2.cloudvendor.example/public-stream/";
    }
}
