/*
 * Query filters for transfer domain, type, source id and file ids, where the first three are
 * nullable, plus options for extra item details.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileTransferQuery
{
    public ApplicationDomain? TransferDomain { get; set; }
    public FileTransferType? TransferType { get; set; }
    public Guid? TransferSourceId { get; set; }
    public IEnumerable<long> FileIds { get; set; }
    public FileTransferItemInformationOptions TransferItemInformationOptions { get; set; }
}
