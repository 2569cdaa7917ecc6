/*
 * Serves HTTP endpoints for a backup service's files: a paged file list, a file's version list,
 * reverting a file to a version and downloading a version to a destination. Each of those four
 * wraps its arguments in a request built by the file service's message factory, awaits the file
 * service and returns DTOs or a short message. Three more POST endpoints run test scenarios. One
 * replays scripted filesystem actions inside monitored folders, one deletes a file remotely while
 * publishing a version-ready event for another, and one times bulk change-type checks on the first
 * staged file group. The first two start their work with Task.Run without awaiting it, so they
 * answer before that work ends.
 */
using System.Diagnostics;
using AutoMapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.APIService.Models;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.Files;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.zTest;
using Newtonsoft.Json;
using static Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileVersion = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.FileVersion;
using DownloadVersionRequest = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.DownloadVersionRequest;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;
using FileSystemMonitor = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;

namespace Sytetor.Backup.Desktop.APIService.Controllers
{
  /// <summary>
  /// The [controller] token resolves to the class name without its Controller suffix, giving
  /// api/backup/Files. [ApiController] binds complex parameters from the body by default, so the
  /// action-set lists below need no [FromBody].
  /// </summary>
  [Route("api/backup/[controller]")]
  [ApiController]
  public class FilesController : ControllerBase
  {
    /// <summary>
    /// Its Context.MessageFactory builds the service request that every file service call in this
    /// class receives, with this controller as the sender.
    /// </summary>
    readonly IFileService _fileService;
    readonly IWebHostEnvironment _env;
    /// <summary>
    /// Used here only to convert the pagination info in GetAsync; version lists go through the
    /// MapTo extension instead.
    /// </summary>
    readonly IMapper _mapper;
    /// <summary>
    /// Only its Logger is used, for the performance test's progress and timing messages.
    /// </summary>
    readonly IFileManager _fileManager;
    /// <summary>
    /// The file repository, API client and version management service serve only the file_test
    /// endpoint.
    /// </summary>
    readonly IDataEntityRepository<File, long> _fileRepository;
    readonly IFileApiClient _fileApiClient;
    readonly IVersionManagementService _versionManagementService;
    /// <summary>
    /// Read only by the fs_test endpoint, to find the active monitored roots that the actions'
    /// paths are checked against.
    /// </summary>
    readonly IDataEntityRepository<Folder, long> _folderRepository;


    public FilesController(IFileService fileService, IWebHostEnvironment env, IMapper mapper,
      IFileManager fileManager, IDataEntityRepository<File, long> fileRepository, IFileApiClient fileApiClient,
      IVersionManagementService versionManagementService, IDataEntityRepository<Folder, long> folderRepository)
    {
      _fileService = fileService;
      _env = env;
      _mapper = mapper;
      _fileManager = fileManager;
      _fileRepository = fileRepository;
      _fileApiClient = fileApiClient;
      _versionManagementService = versionManagementService;
      _folderRepository = folderRepository;
    }


    [HttpGet("{id}/versions")]
    public async Task<IEnumerable<FileVersionDto>> GetVersionsAsync(long id)
    {
      // The route id travels as the request body; the response's Data holds the domain versions
      // that are mapped to DTOs below.
      IServiceResponse<IEnumerable<FileVersion>> result = await _fileService.GetVersionsAsync(_fileService.Context
        .MessageFactory.CreateServiceRequest(this, id));

      return result.Data.MapTo<IEnumerable<FileVersionDto>>();
    }

    [HttpPost("{id}/revert/{versionNumber}")]
    public async Task<IActionResult> PostRevertAsync(long id, int versionNumber)
    {
      IServiceResponse<bool> result = await _fileService.RevertFileAsync(_fileService.Context
        .MessageFactory.CreateServiceRequest(this, new RevertFileRequest
        {
          FileId = id,
          VersionNumber = versionNumber
        }));

      // A false result from the service is answered with 401 Unauthorized, not with a 4xx error
      // describing the cause.
      return result.Data ? Ok(new { Message = "reverted" }) : Unauthorized(new { Message = "failed to revert" });
    }

    [HttpPost("{id}/download")]
    public async Task<IActionResult> PostDownloadAsync(long id, [FromBody] Models.Files.DownloadRequest request)
    {
      // The file id comes from the route, while the destination and the version number come from
      // the JSON body.
      IServiceResponse<bool> result = await _fileService.DownloadVersionAsync(_fileService.Context.MessageFactory.CreateServiceRequest(this,
        new DownloadVersionRequest
        {
          Destination = request.Destination,
          FileId = id,
          VersionNumber = request.VersionNumber
        }));

      return result.Data ? Ok(new { Message = "downloaded" }) : Unauthorized(new { Message = "failed to download" });
    }

    [HttpGet]
    public async Task<FilePageInfo> GetAsync(int page = 1, int perPage = 50, bool isDeleted = true)
    {
      // Defaults give page 1 with 50 entries, and isDeleted defaults to true.
      PaginationRequest paginationRequest = new() { Page = page, PerPage = perPage };

      FilesRequest filesRequest = new()
      {
        PaginationRequest = paginationRequest,
        IsDeleted = isDeleted
      };

      IServiceResponse<PaginationResponse<File>> result = await _fileService.GetFilesAsync(
        _fileService.Context.MessageFactory.CreateServiceRequest(this,
          filesRequest));

      // Files are returned as data entities without mapping; only the pagination info passes
      // through AutoMapper.
      return new FilePageInfo
      {
        Files = result.Data.Objects,
        PaginationInfo = _mapper.Map<PaginationInfo>(result.Data.PaginationInfo)
      };
    }


    /// <summary>
    /// For testing: the actions' paths (and a rename's or move's new path) must lie inside a monitored folder.
    /// </summary>
    /// <param name="actionSets"></param>
    /// <returns></returns>
    [HttpPost("fs_test")]
    public async Task<IActionResult> FilesystemActionChainAsync(IEnumerable<FilesystemActionSet> actionSets)
    {
      // Queried once per call and used only by the path check below, not by the background run.
      List<Folder> monitoredFolders = (await _folderRepository.QueryAsync(FolderPredicates.IsActiveMonitoredRoot)).ToList();

      // Checks every Source, every SourceList entry and each rename or move target. For Source
      // C:\M\a\x.txt and Destination D:\o\y.txt, the checked target is C:\M\a\y.txt, matching how
      // the rename below builds its new path. A path passes only when it is a child or grandchild
      // of some active monitored root.
      if (actionSets.SelectMany(set => set.Actions)
                    .SelectMany(action => (action.SourceList ?? []).Append(action.Source)
                      .Append(action.Destination == null ? null : Path.Join(Path.GetDirectoryName(action.Source), Path.GetFileName(action.Destination))))
                    .Where(path => path != null)
                    .Any(path => !monitoredFolders.Any(folder => path.HasRelationTo(folder.Path, out FilesystemEntryRelationship relationship)
                                                                 && relationship is FilesystemEntryRelationship.Child or FilesystemEntryRelationship.GrandChild)))
      {
        return BadRequest(new { Message = "paths must lie inside a monitored folder" });
      }

      // Not awaited: the client gets an immediate OK, and any exception in the run is only logged
      // by the catch below.
      _ = Task.Run(async () =>
      {
        try
        {
          // Materialized once so that content generation, execution and disposal all see the same
          // action objects.
          FilesystemActionSet[] filesystemActionSets = actionSets as FilesystemActionSet[] ?? actionSets.ToArray();

          foreach (FilesystemAction action in filesystemActionSets.SelectMany(set => set.Actions)
                                                                  .Where(item => item.ActionType is FileSystemActionType.Create or FileSystemActionType.Modify))
          {
            // Random content is generated up front for Create and Modify actions only, so the byte
            // generation takes no time between scheduled actions.
            if (action.ContentAmount > 0)
            {
              CentralLoggerS.LogWarning("Generating content for action: {Action}", action);
              byte[] contentGenerated = new byte[action.ContentAmount];
              System.Random.Shared.NextBytes(contentGenerated);
              // One stream per action is shared by all of its targets and all repeats, so each
              // write gets the same bytes.
              action.ContentGenerated = new MemoryStream(contentGenerated);
            }
          }

          foreach (FilesystemActionSet actionSet in filesystemActionSets)
          {
            int repeatCount = 0;

            // Runs RepeatCount + 1 passes: with RepeatCount 2, the actions run three times.
            while (repeatCount <= actionSet.RepeatCount)
            {
              foreach (FilesystemAction action in actionSet.Actions)
              {
                // The delay is applied before each action in every pass, including the first
                // action of the first pass.
                await Task.Delay(action.DelayBeforeExecution);

                if (action.LogAction) CentralLoggerS.LogWarning($"{action}");

                // SourceList takes precedence over Source for Create, Modify and Delete; Rename
                // and Move use Source alone.
                string[] targets = action.SourceList ?? new[] { action.Source };

                switch (action.ActionType)
                {
                  case FileSystemActionType.Create or FileSystemActionType.Modify:

                    foreach (string target in targets)
                    {
                      string dir = Path.GetDirectoryName(target)!;

                      List<string> missingParents = new();

                      // Collects missing ancestors from deepest upward. For C:\M\a\b\f.txt with
                      // only C:\M existing, it gathers C:\M\a\b and then C:\M\a.
                      while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                      {
                        missingParents.Add(dir);
                        dir = Path.GetDirectoryName(dir)!;
                      }

                      // Reversed so the shallowest missing folder is created first.
                      missingParents.Reverse();

                      foreach (string parent in missingParents)
                      {
                        Directory.CreateDirectory(parent);
                      }

                      if (action.EntryType == FileSystemEntryType.File)
                      {
                        // A file that already holds exactly ContentAmount bytes is left as is, and
                        // break leaves the loop over this action's remaining targets.
                        if (System.IO.File.Exists(target) && new FileInfo(target).Length == action.ContentAmount)
                        {
                          break;
                        }

                        // A missing file is created. An existing file is appended to on Modify and
                        // truncated by FileMode.Create otherwise.
                        FileStream file = !System.IO.File.Exists(target)
                          ? System.IO.File.Create(target)
                          : System.IO.File.Open(target, action.ActionType == FileSystemActionType.Modify ? FileMode.Append : FileMode.Create);

                        try
                        {
                          if (action.ContentGenerated != null)
                          {
                            // Rewinding is needed because the shared stream sits at its end after
                            // an earlier copy; without it, later writes would add nothing.
                            action.ContentGenerated.Seek(0, SeekOrigin.Begin);
                            await action.ContentGenerated.CopyToAsync(file);
                          }
                        }
                        finally
                        {
                          if (file != null) await file.DisposeAsync();
                        }
                      }
                      else
                      {
                        if (!Directory.Exists(target)) Directory.CreateDirectory(target);

                        // For directories, Modify only touches the last-write time, since a
                        // directory has no content to write.
                        if (action.ActionType == FileSystemActionType.Modify)
                        {
                          Directory.SetLastWriteTime(target, DateTime.Now);
                        }
                      }
                    }


                    break;
                  case FileSystemActionType.Rename or FileSystemActionType.Move:

                    if (action.EntryType == FileSystemEntryType.File)
                    {
                      // The entry stays in its source directory: only the destination's file name
                      // is used, so a move here changes the name but never the folder.
                      System.IO.File.Move(action.Source, Path.Join(Path.GetDirectoryName(action.Source), Path.GetFileName(action.Destination)));
                    }
                    else
                    {
                      Directory.Move(action.Source, Path.Join(Path.GetDirectoryName(action.Source), Path.GetFileName(action.Destination)));
                    }

                    break;
                  case FileSystemActionType.Delete:
                    foreach (string target in targets)
                    {
                      // A file entry that no longer exists falls through to the directory check;
                      // with neither present, the target is skipped.
                      if (action.EntryType == FileSystemEntryType.File && System.IO.File.Exists(target))
                      {
                        System.IO.File.Delete(target);
                      }
                      else if (Directory.Exists(target))
                      {
                        // Non-recursive, so a directory that is not empty makes this throw, and
                        // the catch ends the whole run.
                        Directory.Delete(target);
                      }
                    }

                    break;
                  default:
                    throw new ArgumentOutOfRangeException();
                }
              }


              // Waits between passes only, so no delay follows the last pass.
              if (repeatCount < actionSet.RepeatCount) await Task.Delay(actionSet.DelayBetweenRepeats);

              repeatCount++;
            }
          }

          // Releases the generated streams once all sets have run.
          foreach (FilesystemAction action in filesystemActionSets.SelectMany(set => set.Actions)
                                                                  .Where(item => item.ActionType is FileSystemActionType.Create or FileSystemActionType.Modify))
          {
            action.ContentGenerated?.Dispose();
          }
        }
        catch (Exception e)
        {
          CentralLoggerS.LogError(e, "Filesystem activity test error!");
        }
      });

      return Ok(new { Message = "you are good to go" });
    }

    [HttpPost("file_test")]
    public async Task<IActionResult> FilesystemActionChainAsync([FromBody] dynamic request)
    {
      try
      {
        // Re-serializes the bound body and parses it again so its properties can be read through
        // dynamic binding; both ids must be present as numbers.
        dynamic keyValuePairs = JsonConvert.DeserializeObject(request.ToString())!;
        long fileToDeleteId = keyValuePairs.DeleteFileId;
        long fileToSyncId = keyValuePairs.SyncFileId;

        // Both files are loaded before any background work starts, with "Parent" passed to
        // GetAsync.
        File fileToDelete = await _fileRepository.GetAsync(fileToDeleteId, "Parent")!;
        File fileToSync = await _fileRepository.GetAsync(fileToSyncId, "Parent")!;

        // These tasks are not awaited, so exceptions inside them do not reach the catch below.
        _ = Task.Run(async () =>
        {
          await _fileApiClient.DeleteFileAsync(fileToDelete, fileToDelete.CloudId!.Value);

          CentralLoggerS.LogWarning("File deleted: {FileToDelete}", fileToDelete.ToString());
        });
        
        _ = Task.Run(async () =>
        {
          // Publishing waits 200 ms after the tasks start, so the version request follows shortly
          // after the remote deletion begins.
          await Task.Delay(TimeSpan.FromMilliseconds(200));

          GetVersionReadyEvent getVersionReadyEvent = _versionManagementService.Context.EventFactory.CreateGetVersionReadyEvent(fileToSync, true);
          await _versionManagementService.Context.Publisher.PublishAsync(getVersionReadyEvent, getVersionReadyEvent.Topic);

          CentralLoggerS.LogWarning("Version create request is published: {FileToSync}", fileToSync.ToString());
        });

        return Ok(new { Message = "you are good to go" });
      }
      catch (Exception e)
      {
        // Only failures while parsing the body or loading the files end up here, returned as a
        // problem response with the message and stack trace.
        return Problem(e.Message + "\n" + e.StackTrace);
      }
    }


    /// <summary>
    /// For performance testing
    /// </summary>
    /// <returns></returns>
    [HttpPost("staged_fg_test")]
    public async Task<IActionResult> StagedFileGroupBulkCallPerformanceTestAsync(IEnumerable<FilesystemActionSet> actionSets)
    {
      // Fixed pauses separate the phases, so each timed loop can be told apart in the logs.
      _fileManager.Logger.LogDebug("Delaying for 10 senconds before test data generation..");
      await Task.Delay(TimeSpan.FromSeconds(10));
      
      const string inScopeFileExtension = ".BAK";
      const string outScopeFileExtension = ".jpg";

      // Counters are padded to six digits, so 7 becomes SampleFile_000007.BAK and 100000 stays
      // 100000. Both lists hold 100000 paths that differ only in extension.
      var testSetInScope = Enumerable.Range(1, 100000)
        .Select(counter => $@"C:\ProgramData\SytetorTest\BackupNow\FolderBackup\TestFilesVerySmall\SampleFile_{counter.ToString().PadLeft(6, '0')}{inScopeFileExtension}")
        .ToList();

      var testSetOutScope = Enumerable.Range(1, 100000)
        .Select(counter => $@"C:\ProgramData\SytetorTest\BackupNow\FolderBackup\TestFilesVerySmall\SampleFile_{counter.ToString().PadLeft(6, '0')}{outScopeFileExtension}")
        .ToList();
      
      _fileManager.Logger.LogDebug("Test data is generated. Delaying for 15 senconds before placing discovery-like calls..");
      await Task.Delay(TimeSpan.FromSeconds(15));
      
      // Only the loops are timed; each Stop comes before a pause and each Restart after it, so the
      // 15-second waits stay out of the measurements.
      Stopwatch stopwatch = Stopwatch.StartNew();

      for (int i = 0; i < testSetOutScope.Count; i++)
      {
        // The result is discarded, so only the call's duration counts. Each call passes the same
        // fixed change-type value and the extension that matches the path.
        FileGroupChangeType notRequired = FileSystemExtensions.StagedFileGroups[0].GetChangeType(
          testSetOutScope[i],
          (FileSystemMonitor.FileSystemChangeTypes)24,
          outScopeFileExtension);
      }

      stopwatch.Stop();

      _fileManager.Logger.LogDebug($"New handler calls of {testSetOutScope.Count()} out-scope sampples took: {stopwatch.Elapsed}");
      await Task.Delay(TimeSpan.FromSeconds(15));
      stopwatch.Restart();

      // Same loop as above, with the .BAK paths in place of the .jpg paths.
      for (int i = 0; i < testSetInScope.Count; i++)
      {
        FileGroupChangeType notRequired = FileSystemExtensions.StagedFileGroups[0].GetChangeType(
          testSetInScope[i],
          (FileSystemMonitor.FileSystemChangeTypes)24,
          inScopeFileExtension);
      }

      stopwatch.Stop();

      _fileManager.Logger.LogDebug($"New handler calls of {testSetInScope.Count()} in-scope sampples took: {stopwatch.Elapsed}");
      
      _fileManager.Logger.LogDebug("Discovery-like calls were placed. Delaying for 15 senconds before placing fs event-like calls..");
      await Task.Delay(TimeSpan.FromSeconds(15));
      stopwatch.Restart();
      
      // These two loops repeat the first pair but also pair the group with its result in a tuple,
      // mirroring a handler that returns both.
      for (int i = 0; i < testSetOutScope.Count; i++)
      {
        (StagedFileGroup StagedFileGroup, FileGroupChangeType ChangeType) notRequired =
          (FileSystemExtensions.StagedFileGroups[0], FileSystemExtensions.StagedFileGroups[0].GetChangeType(
            testSetOutScope[i],
            (FileSystemMonitor.FileSystemChangeTypes)24,
            outScopeFileExtension));
      }

      stopwatch.Stop();

      _fileManager.Logger.LogDebug($"New handler calls of {testSetInScope.Count()} out-scope sampples took: {stopwatch.Elapsed}");
      await Task.Delay(TimeSpan.FromSeconds(15));
      stopwatch.Restart();

      for (int i = 0; i < testSetInScope.Count; i++)
      {
        (StagedFileGroup StagedFileGroup, FileGroupChangeType ChangeType) notRequired =
          (FileSystemExtensions.StagedFileGroups[0], FileSystemExtensions.StagedFileGroups[0].GetChangeType(
            testSetInScope[i],
            (FileSystemMonitor.FileSystemChangeTypes)24,
            inScopeFileExtension));
      }

      stopwatch.Stop();

      _fileManager.Logger.LogDebug($"New handler calls of {testSetInScope.Count()} in-scope sampples took: {stopwatch.Elapsed}");
      _fileManager.Logger.LogDebug("Fs event-like calls were placed.");
      

      // Returns only after all four timed loops have finished; the timings appear only in the
      // debug log.
      return Ok(new { Message = "you are good to go" });
    }
  }
}
