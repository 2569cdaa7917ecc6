/*
 * Holds the agent's application/status/ response as deserialized by RestSharp; of its properties,
 * the shown code reads only StatusCode.
 */
namespace Sytetor.Backup.Desktop.Windows.ShellExtensions
{
    public class ApplicationStatusDto
    {
        public int StatusCode { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public bool IsUserInterfaceLocked { get; set; }
        public string CurrentUsername { get; set; }

        public ApplicationStatusDto()
        {
        }
    }
}
