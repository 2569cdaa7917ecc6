/*
 * A transfer request over a located item set. It adds a source Guid, a transfer type, a tracking
 * behaviour, a request time and two optional validator delegates.
 */
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileTransferRequest<TTransferItemPointer> : LocatedDomainItemSet<TTransferItemPointer>
{
    public Guid SourceId { get; set; }
    public FileTransferType TransferType { get; set; }
    public string TransferTypeName { get => TransferType.ToString(); }
    public TrackingBehaviour TrackingBehaviour { get; set; }
    public string TrackingBehaviourName { get => TrackingBehaviour.ToString(); }
    public DateTime RequestedAt { get; set; }
    /// <summary>
    /// Each validator takes the local file, the cloud file info and the transfer item, and returns
    /// a bool with a message; both default to null.
    /// </summary>
    public Func<DataAccess.Model.File, FileInfo, FileTransferItem, (bool, string)> PreTransferValidator { get; set; } = null;
    public Func<DataAccess.Model.File, FileInfo, FileTransferItem, (bool, string)> PostTransferValidator { get; set; } = null;
}
