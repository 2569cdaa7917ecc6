/*
 * One file in a transfer. It extends FileIdVersionPair with a Guid id, the local and cloud file
 * objects, a location, lengths, type, status, times and a link back to its request.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileTransferItem : FileIdVersionPair
{
    public Guid Id { get; set; }
    
    public string Description { get; set; }
    public DataAccess.Model.File File { get; set; }
    public Communication.Model.ApiContract.File.FileInfo CloudFile { get; set; }
    public long? CloudFileId { get; set; }
    public string Location { get; set; }
    /// <summary>
    /// TotalLength and CompletedLength are plain longs, and this class keeps no ratio or bound
    /// between them.
    /// </summary>
    public long TotalLength { get; set; }
    public long CompletedLength { get; set; }
    public FileTransferType TransferType { get; set; }
    public string TransferTypeName { get => TransferType.ToString(); }
    public FileTransferStatus Status { get; set; }
    public string StatusName { get => Status.ToString(); }
    public string Message { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public FileTransferRequest<FileIdVersionPair> Request { get; set; }
}
