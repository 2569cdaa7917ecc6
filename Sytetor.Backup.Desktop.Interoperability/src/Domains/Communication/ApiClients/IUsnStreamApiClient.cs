/*
 * Declares the contract for moving file content to and from the cloud by operation identifier:
 * every method takes an operationId string first, and all but DownloadPartAsync accept a
 * CancellationToken that defaults to none. Upload calls take a Stream with a compressContent flag,
 * while download calls write into a Stream, a path or a destination.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

public interface IUsnStreamApiClient : IServiceClient, IComponent<Context.ICommunicationContext>
{
    Task<string> UploadPrepareAsync(string operationId, CancellationToken ct = default);

    Task<string> UploadAsync(
        string operationId,
        Stream file,
        bool compressContent,
        CancellationToken ct = default
    );

    /// <summary>
    /// Takes a metadata Stream with its own compressContent flag, separate from the one given to
    /// UploadAsync.
    /// </summary>
    Task<bool> UploadFinalizeAsSuccessfulAsync(
        string operationId,
        Stream metaDataStream,
        bool compressContent,
        CancellationToken ct = default
    );

    Task<bool> UploadFinalizeAsUnsuccessfulAsync(string operationId, CancellationToken ct = default);

    Task<bool> DownloadPrepareAsync(string operationId, CancellationToken ct = default);

    Task<bool> DownloadDatabasePrepareAsync(string operationId, CancellationToken ct = default);

    Task<bool> DownloadAsync(
        string operationId,
        System.IO.Stream downloadStream,
        string downloadPath,
        CancellationToken ct = default
    );

    Task<bool> DownloadTerminateAsync(string operationId, CancellationToken ct = default);

    Task<bool> DownloadMetaDataAsync(
        string operationId,
        string destination,
        CancellationToken ct = default
    );

    /// <summary>
    /// Unlike every other method here, returns the part's bytes in memory and takes no cancellation
    /// token.
    /// </summary>
    Task<byte[]> DownloadPartAsync(string operationId, int partNumber);

    /// <summary>
    /// partNumber is a long here but an int in DownloadPartAsync.
    /// </summary>
    Task<string> UploadMultipartAsync(
        string operationId,
        Stream file,
        long partNumber,
        bool compressContent,
        CancellationToken ct = default
    );

    Task<bool> UploadMultipartFinalizeAsSuccessfulAsync(
        string operationId,
        Stream metaDataStream,
        bool compressContent,
        CancellationToken ct = default
    );

    Task<bool> UploadMultipartFinalizeAsUnsuccessfulAsync(
        string operationId,
        CancellationToken ct = default
    );
}
