/*
 * Three switches choosing whether transfer item information includes the local file, the cloud
 * file and the cloud file versions.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileTransferItemInformationOptions
{
    public bool IncludeLocalFileInstance { get; set; }
    public bool IncludeCloudFileInstance { get; set; }
    public bool IncludeCloudFileVersions { get; set; }
}
