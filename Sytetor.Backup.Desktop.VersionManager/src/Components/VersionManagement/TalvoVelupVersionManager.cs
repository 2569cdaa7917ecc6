/*
 * Creates a backup version of a local file through a BackupManager and returns a VersionInfo whose
 * VersionStream wraps the produced backup stream. A file with no SynchedAt gets a full Base
 * version. Otherwise the previous signature metadata is fetched from the server into the local
 * Metadata folder, and a Delta version is queued from it. The manager is always released through
 * PostAndFree once submission has run.
 */
#region

using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Utility.Decoration.Attribute;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using USNBackup;

#endregion

namespace Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;

[Lifetime(Register = ScopeLifetime.None)]
public class TalvoVelupVersionManager : ComponentBase<IVersionManagementContext>, ITalvoVelupVersionManager
{
    private readonly IPstFileApiClient _pstFileApiClient;
    private readonly IFileDownloadService _downloadService;
    /// <summary>
    /// Metadata folder under the workspace, with any trailing separator trimmed; each file's
    /// metadata lives here under its extension-less name.
    /// </summary>
    private readonly string _metadataFolder = Path.Join(IRuntimeInfo.WorkspacePathS, "Metadata").TrimEnd(Path.DirectorySeparatorChar);

    #region Constructors

    public TalvoVelupVersionManager(ILifetimeScope scope, IPstFileApiClient pstFileApiClient, IFileDownloadService downloadService) : base(scope)
    {
        // Created up front so that both the backup's metadata output and the signature download
        // have a folder to write into.
        if (!Directory.Exists(_metadataFolder)) Directory.CreateDirectory(_metadataFolder);
        _pstFileApiClient = pstFileApiClient;
        _downloadService = downloadService;
    }

    /// <summary>
    /// Builds the VersionInfo before submitting, then fills in its path, length and stream fields
    /// only from a stream that prepares, reads and terminates without error.
    /// </summary>
    public async Task<VersionInfo> CreateVersionAsync(Interoperability.Domains.DataAccess.Model.File file, CancellationToken ct = default)
    {
        var fullBackup = file.SynchedAt is null;
        var caseDesc = file.SynchedAt is null ? "SynchedAt is null. Full version will be created" : "SynchedAt is not null. Version will be created";

        Logger.LogInformation("Version create requested. File Cloud Id: {cloudId}, File Name: {name}, Case: {caseDescription}", file.CloudId, file.Name, caseDesc);
        VersionInfo versionInfo = null;
        var metaPath = GetMetaDataPath(file.Path);
        BackupManager manager;
        try
        {
            // A constructor failure is logged and rethrown before the try/finally, since there is
            // no manager to free.
            manager = new
            BackupManager();
        }
        catch (Exception e)
        {
            Logger.LogDebug("Error occured while creating BackupManager object! " + e.Message);
            throw;
        }

        try
        {
        if (fullBackup)
        {
            Logger.LogDebug("{Path} is adding for Full backup", file.Path);
            versionInfo = Context.ObjectFactory.CreateVersionObject(file, VersionType.Base, VersionContentType.Content);
            manager.QueueFull(file.Path, ALNEMEX_COMPRESSION_TYPE.Zstd);
        }
        else
        {
            // Removes any local copy first, because DownloadMetaDataAsync downloads only when the
            // metadata file is absent.
            if (File.Exists(metaPath)) File.Delete(metaPath);
            await DownloadMetaDataAsync(file, ct);
            Logger.LogDebug("{Path} is adding for Version backup", file.Path);
            versionInfo = Context.ObjectFactory.CreateVersionObject(file, VersionType.Delta, VersionContentType.Content);
            // A delta is queued from the downloaded signature metadata, not from the file path as
            // the full backup is.
            manager.QueueVersion(metaPath,ALNEMEX_COMPRESSION_TYPE.Zstd);
        }

        var submit = manager.Submit();
        foreach (var stream in submit)
        {
            // A stream that fails preparation is terminated and skipped, so versionInfo keeps no
            // path or stream from it.
            if (stream.PrepareError != BACKUP_ERROR.NONE)
            {
                Logger.LogDebug($"Error occured while preparing the backup! Enum {stream.PrepareError}, description {stream.ErrorDescription}");
                stream.TerminateFailedBackup();
                continue;
            }

            byte[] buffer;
            // Reads the stream in 16 MiB chunks until Read returns 0, so StreamError reflects the
            // whole pass.
            do buffer = new byte[16 * 1024 * 1024];
            while (stream.Read(buffer, 0, buffer.Length) != 0);

            if (stream.StreamError != Stream_Error.Stream_Error_None)
            {
                stream.TerminateFailedBackup();
                continue;
            }

            // On success the backup's metadata is written to metaPath, replacing the signature
            // used for a delta.
            var terminateResult = stream.TerminateSuccessfullBackup(metaPath);
            if (!terminateResult.Success)
            {
                Logger.LogDebug("Fatal error! Couldn't terminate the backup!");
                continue;
            }

            Logger.LogDebug("Metadata saved to " + terminateResult.MetadataPath);

            // If more than one stream succeeds, the values from the last one remain.
            versionInfo.VersionPath = file.Path;
            versionInfo.SignaturePath = terminateResult.MetadataPath;
            versionInfo.VersionNumber = stream.Version;
            versionInfo.RealLength = (long)stream.RealLength;
            versionInfo.VersionLength = stream.Length;

            // Wraps the backup stream, carrying versionInfo as its mediation object, so consumers
            // read version data with its description attached.
            var versionStream = new StreamBase(stream, mediationObject: versionInfo);
            versionInfo.VersionStream = versionStream;
        }


        }
        finally
        {
        // Runs even when reading or downloading throws, so the manager is always released after it
        // was created.
        manager.PostAndFree();
        }

        // Returns a non-null object for either case, but VersionStream stays unset when no stream
        // completed.
        return versionInfo;
    }
    #endregion


    #region Private Methods

    /// <summary>
    /// For example, a path ending in "mail.pst" maps to the Metadata folder's "mail" plus
    /// MetadataExtension.
    /// </summary>
    private string GetMetaDataPath(string path)
    {
        return Path.Join(_metadataFolder, Path.GetFileNameWithoutExtension(path)) + Utility.MetadataExtension;
    }
    
    /// <summary>
    /// Fetches the latest signature for the file's cloud record into its metadata path, and throws
    /// if the download reports failure.
    /// </summary>
    private async Task DownloadMetaDataAsync(Interoperability.Domains.DataAccess.Model.File file, CancellationToken cancellationToken)
    {
        var metaData = GetMetaDataPath(file.Path);
        if (!File.Exists(metaData))
        {

          // A missing CloudId is sent as -1.
          var fileInfo =  await _pstFileApiClient.GetPstFileAsync(file.CloudId.GetValueOrDefault(-1L));
          var req =  Context.MessageFactory.CreateServiceRequest(this, _downloadService.Context.ObjectFactory.CreateDownloadRequest(metaData, file,
              DownloadType.Signature, ct: cancellationToken));

          // Uses the highest version across bases and shifts; bases {1, 3} and shifts {4, 5} give
          // 5, and both empty give -1.
          var maxBaseVersion = fileInfo.Bases.Any() ? fileInfo.Bases.Max(x => x.VersionNumber) : -1;
          var maxShiftVersion = fileInfo.Shifts.Any() ? fileInfo.Shifts.Max(x => x.VersionNumber) : -1;

          var version = Math.Max(maxBaseVersion, maxShiftVersion);

         Logger.LogInformation("Creating download operation for signature download for file: {file}",file);
          var downloadOperationResponse = await _pstFileApiClient.DownloadPstFileSignatureAsync(file.CloudId.GetValueOrDefault(-1L), version);
          // Links the local download request to the server-side operation created just above.
          req.Data.OperationId = downloadOperationResponse.OperationId;

          
          var  octFileResponse = await _downloadService.DownloadFileAsync(req);
          // Fails if either the service call or its boolean result reports failure.
          if(octFileResponse.Data == false || !octFileResponse.IsSuccessful)
          {
            
              throw new Exception("Error While Downloading metadata");
          }
          

        }

      


    }
    #endregion
}
