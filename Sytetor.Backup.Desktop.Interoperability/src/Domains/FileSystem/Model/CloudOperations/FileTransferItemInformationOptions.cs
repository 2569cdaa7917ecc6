/*
 * Flags that ask for local file, cloud file and cloud version details to be included; all default
 * to false.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileTransferItemInformationOptions
{
    public bool IncludeLocalFileInstance { get; set; } = false;
    public bool IncludeCloudFileInstance { get; set; } = false;
    public bool IncludeCloudFileVersions { get; set; } = false;
}
