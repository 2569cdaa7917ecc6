/*
 * Reports the application's current state to API clients: a numeric and textual status, UI lock,
 * active user name and restore flag.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class ApplicationStatusDto
    {
        public int StatusCode { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public bool IsUserInterfaceLocked { get; set; }
        public string CurrentUsername { get; set; }
        public bool IsRestoreInProgress { get; set; }
        /// <summary>
        /// Nullable, so the token state can be sent as null as well as true or false.
        /// </summary>
        public bool? HasAutoInstallationToken { get; set; }
    }
}
