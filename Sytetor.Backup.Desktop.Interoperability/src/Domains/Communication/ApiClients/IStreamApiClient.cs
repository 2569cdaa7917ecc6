/*
 * Declares the streaming transfer contract, keyed by an operation id string: file content and its
 * signature can each be uploaded in one call or through a multipart sequence of init, parts and
 * finalize, with a cancel to abort it, and both can be downloaded to a destination path.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Streamer API client interface
/// </summary>
public interface IStreamApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Single-call upload; the nullable string result means callers must handle null.
    /// </summary>
    Task<string?> UploadFileAsync(string operationId, Stream file, bool compressContent,
        CancellationToken ct = default);

    Task<string?> InitMultiPartUploadAsync(string operationId, CancellationToken ct = default);

    Task<string?> UploadPartAsync(UploadPartInfo partInfo, CancellationToken ct = default);

    Task<bool> FinalizeUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default);

    /// <summary>
    /// Needs an upload id as well as the operation id to abort a multipart upload.
    /// </summary>
    Task CancelMultipartUploadAsync(string operationId, string uploadId, CancellationToken ct = default);

    Task<string?> UploadSignatureAsync(string operationId, Stream signature, CancellationToken ct = default);

    /// <summary>
    /// The signature multipart members mirror the content members one for one.
    /// </summary>
    Task<string?> InitMultiPartSignatureUploadAsync(string operationId, CancellationToken ct = default);

    Task<string?> UploadSignaturePartAsync(UploadPartInfo partInfo, CancellationToken ct = default);

    Task<bool> FinalizeSignatureUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default);

    Task CancelMultipartSignatureUploadAsync(string operationId, string uploadId, CancellationToken ct = default);

    /// <summary>
    /// Takes only the operation id, unlike the multipart cancels.
    /// </summary>
    Task TerminateUploadAsync(string operationId, CancellationToken ct = default);

    Task<bool> DownloadSignatureAsync(string operationId, string destination, TimeSpan maxInactivityDurationAllowed = default, CancellationToken ct = default);

    /// <summary>
    /// The optional onBytesWritten receives long values as bytes are written; passing null skips
    /// it.
    /// </summary>
    Task<bool> DownloadVersionAsync(string operationId, string destination,
        TimeSpan maxInactivityDurationAllowed = default, Action<long>? onBytesWritten = null, CancellationToken ct = default);

    /// <summary>
    /// Keyed by a file name rather than an operation id, and returns a non-nullable string.
    /// </summary>
    Task<string> GetPresignedUplioadUrlAsync(string fileName, CancellationToken ct = default);
}
