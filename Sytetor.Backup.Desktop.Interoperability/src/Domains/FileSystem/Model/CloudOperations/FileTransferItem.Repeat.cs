/*
 * State of one file in a transfer. It extends the file id and version pointer with a Guid, the
 * local File and cloud FileInfo, total and completed lengths, transfer type and status with their
 * text names, timing, a message and the FileTransferRequest it belongs to.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

#nullable enable

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class FileTransferItem : FileIdVersionPair
{
    public Guid Id { get; set; }
    public string? Description { get; set; }
    public File? File { get; set; }
    public FileInfo? CloudFile { get; set; }
    public long? CloudFileId { get; set; }
    public string? Location { get; set; }
    public long TotalLength { get; set; }
    public long CompletedLength { get; set; }
    public FileTransferType TransferType { get; set; }
    /// <summary>
    /// TransferTypeName and StatusName return the ToString text of their values, computed on each
    /// read.
    /// </summary>
    public string TransferTypeName => TransferType.ToString();
    public FileTransferStatus Status { get; set; }
    public string StatusName => Status.ToString();
    public string? Message { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }

    /// <summary>
    /// The request's items are FileIdVersionPair pointers, the same base type this class derives
    /// from.
    /// </summary>
    public FileTransferRequest<FileIdVersionPair> Request { get; set; }
}
