/*
 * Declares the state and calls of one upload. The state covers ids and paths, the partition
 * length, the part queue capacity, the parts list with the current part index, progress, and a
 * nullable success flag. It offers a single-request upload of a stream with an optional
 * compression flag. It also offers multipart calls to initiate, upload a part, finalize or cancel.
 */
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;

public interface IUploadDescriptor
{
    long Id { get; }
    string OriginalFilePath { get; }
    string OperationId { get; }
    string UploadId { get; set; }
    string VersionPath { get; }
    long PartitionLength { get; }
    int PartQueueCapacity { get; }
    List<PartInfo> Parts { get; }
    int CurrentPart { get; set; }
    double Progress { get; set; }
    UploadFileType UploadFileType { get; }
    UploadTask UploadTask { get; }
    /// <summary>
    /// Nullable, so a third state exists besides success and failure.
    /// </summary>
    bool? IsUploadSuccessful { get; set; }
    Func<UploadTask, Task<UploadTask>> UploadProgressHandler { get; }
    Task<string> UploadFileAsync(string operationId, Stream file, bool compressContent, CancellationToken ct = default);
    Task<string> InitMultiPartUploadAsync(string operationId, CancellationToken ct = default);
    Task<string> UploadPartAsync(UploadPartInfo partInfo, CancellationToken ct = default);
    Task<bool> FinalizeUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default);
    Task<bool> CancelMultipartUploadAsync(string operationId, string uploadId, CancellationToken ct = default);
}
