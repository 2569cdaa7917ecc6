/*
 * A batch transfer request: a located, domain-tagged list of item pointers plus a source id,
 * transfer type, tracking behaviour, request time and two validator delegates, with text names for
 * the type and tracking behaviour.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileTransferRequest<TTransferItemPointer> : LocatedDomainItemSet<TTransferItemPointer>
{
    public Guid SourceId { get; set; }
    public FileTransferType TransferType { get; set; }
    public string TransferTypeName => TransferType.ToString();
    public TrackingBehaviour TrackingBehaviour { get; set; }
    public string TrackingBehaviourName => TrackingBehaviour.ToString();
    public DateTime RequestedAt { get; set; }
    /// <summary>
    /// Each validator takes the local File, the cloud FileInfo and the transfer item and returns a
    /// success flag with a message; this class only stores the validators and never invokes them.
    /// </summary>
    public Func<File, FileInfo, FileTransferItem, (bool success, string message)> PreTransferValidator { get; set; }
    public Func<File, FileInfo, FileTransferItem, (bool success, string message)> PostTransferValidator { get; set; }
}
