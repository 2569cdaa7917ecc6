/*
 * Persisted entity that tracks one file or folder transfer: local and remote paths, resume and
 * retry settings, the requester, status and progress, and the request, start and finish times.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class DataTransferMonitor : BaseEntity<long>
{
    /// <summary>
    /// FileId and FolderId are both nullable, and nothing here requires exactly one of them to be
    /// set.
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
    public string? StatusDescription { get; set; }
    public double Progress { get; set; }
    public DateTime RequestedAt { get; set; }
    /// <summary>
    /// StartedAt and FinishedAt are nullable, while RequestedAt is not.
    /// </summary>
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    /// <summary>
    /// Date-ordered ID group number to associate transfer items of the same request
    /// </summary>
    public int TransferGroup { get; set; }
    public long? ParentId { get; set; }
}
