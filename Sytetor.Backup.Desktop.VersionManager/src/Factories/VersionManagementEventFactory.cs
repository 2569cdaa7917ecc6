/*
 * Builds the events of the version exchange: requests for a version (GetVersionReadyEvent),
 * replies carrying a local version (VersionReadyEvent) and download results (DownloadEvent). A
 * reply can take the Id and Date of the request it answers, so the two share an identity. Without
 * a request, the reply gets a fresh Guid and the current local time. Requests and replies are both
 * stamped with the VersionReady topic of SynchronizationTopic. Download events take their topic
 * from the caller.
 */
using System;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.VersionManager.Factories;

public class VersionManagementEventFactory : EventFactory, IVersionManagementEventFactory
{
    /// <summary>
    /// Describes a version stored at a path, so ContentType is always Path. VersionStream,
    /// SignatureStream, Uuid and VersionNumber are never assigned and keep their defaults.
    /// </summary>
    public VersionReadyEvent CreateVersionReadyEvent(string operationId, File file, VersionType versionType,
        string versionPath, string hash, long versionLength, long realLength, string signaturePath,
        GetVersionReadyEvent baseEvent = null, CancellationToken ct = default)
    {
        return new VersionReadyEvent
        {
            Id = baseEvent?.Id ?? Guid.NewGuid(),
            Date = baseEvent?.Date ?? DateTime.Now,
            File = file,
            OperationId = operationId,
            LocalVersionInfo = new VersionInfo
            {
                ContentType = VersionContentType.Path,
                VersionType = versionType,
                VersionPath = versionPath,
                VersionHash = hash,
                VersionLength = versionLength,
                SignaturePath = signaturePath,
                RealLength = realLength
            },
            Topic = SynchronizationTopic.VersionReady.ToString(),
            CancellationToken = ct
        };
    }

    /// <summary>
    /// versionInfo must not be null because its ContentType is read. file and baseEvent may be
    /// null.
    /// </summary>
    public VersionReadyEvent CreateVersionReadyEvent(string operationId, VersionInfo versionInfo, File file = null,
        GetVersionReadyEvent baseEvent = null, CancellationToken ct = default)
    {
        var response = new VersionReadyEvent
        {
            Id = baseEvent?.Id ?? Guid.NewGuid(),
            Date = baseEvent?.Date ?? DateTime.Now,
            OperationId = operationId,
            File = file
        };
        // A Generated record is passed through as the same object. Any other content type is
        // copied field by field into a new VersionInfo: the stream references are shared rather
        // than duplicated, and VersionContentGenerator is not among the copied fields.
        response.LocalVersionInfo = versionInfo.ContentType == VersionContentType.Generated
            ? versionInfo
            : new VersionInfo
            {
                ContentType = versionInfo.ContentType,
                VersionType = versionInfo.VersionType,
                VersionPath = versionInfo.VersionPath,
                VersionHash = versionInfo.VersionHash,
                VersionLength = versionInfo.VersionLength,
                SignaturePath = versionInfo.SignaturePath,
                RealLength = versionInfo.RealLength,
                VersionStream = versionInfo.VersionStream,
                SignatureStream = versionInfo.SignatureStream,
                Uuid = versionInfo.Uuid,
                VersionNumber = versionInfo.VersionNumber
            };
        response.Topic = SynchronizationTopic.VersionReady.ToString();
        response.CancellationToken = ct;
        return response;
    }

    /// <summary>
    /// The createNewLocalVersion argument is stored in CreateNewCloudVersion. Passing this event as
    /// baseEvent to CreateVersionReadyEvent gives the reply the same Id and Date.
    /// </summary>
    public GetVersionReadyEvent CreateGetVersionReadyEvent(File file, bool createNewLocalVersion,
        CancellationToken ct = default)
    {
        return new GetVersionReadyEvent
        {
            Id = Guid.NewGuid(),
            Date = DateTime.Now,
            File = file,
            CreateNewCloudVersion = createNewLocalVersion,
            Topic = SynchronizationTopic.VersionReady.ToString(),
            CancellationToken = ct
        };
    }

    /// <summary>
    /// Unlike the other events, the topic comes from the caller and the Id is always new. source is
    /// kept as an untyped object.
    /// </summary>
    public DownloadEvent CreateDownloadEvent(string topic, object source, File file, bool isSucceeded,
        string operationId, string destination)
    {
        return new DownloadEvent
        {
            Id = Guid.NewGuid(),
            Date = DateTime.Now,
            File = file,
            Topic = topic,
            Source = source,
            IsSucceded = isSucceeded,
            OperationId = operationId,
            Destination = destination
        };
    }
}
