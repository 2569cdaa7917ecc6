/*
 * Persisted record of one file or folder transfer between a local and a remote path, with
 * requester, transfer type, status, progress, retry allowance, resume support, timestamps, a
 * transfer group and an optional parent id.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

#nullable enable

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class DataTransferMonitor : BaseEntity<long>
{
    /// <summary>
    /// FileId and FolderId are both nullable, so a record can refer to a file, a folder or neither.
    /// </summary>
    public long? FileId { get; set; }
    public long? FolderId { get; set; }
    public string LocalPath { get; set; }
    public string RemotePath { get; set; }
    public bool SupportsResume { get; set; }
    public int AllowedNumberOfRetries { get; set; }
    public long? RequesterId { get; set; }
    public BusinessEntityType RequesterType { get; set; }
    public FileTransferType TransferType { get; set; }
    public FileTransferStatus Status { get; set; }
    public string StatusDescription { get; set; }
    public double Progress { get; set; }
    public DateTime RequestedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public int TransferGroup { get; set; }
    public long? ParentId { get; set; }
}
