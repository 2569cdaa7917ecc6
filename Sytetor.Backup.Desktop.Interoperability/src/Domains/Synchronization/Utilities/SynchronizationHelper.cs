/*
 * Gates cloud work and checks whether a local file may be acted on. The constructor builds an
 * activity executor whose start condition asks IsCloudActivityAvailableAsync about readiness in
 * the shared runtime context, while its health check always lets running work continue. The file
 * check confirms, in order, that the file exists, that no unfinished upload task refers to it, and
 * that it can be opened for reading. The first failure decides the reason, which is then logged,
 * thrown, both or neither.
 */
using System.Linq.Expressions;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = System.IO.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Utilities;

public class SynchronizationHelper : ComponentBase<ISynchronizationServiceContext>, ISynchronizationHelper
{
    private readonly IDataEntityRepository<UploadTask, long> _uploadTaskRepo;
    private readonly IDataEntityRepository<DataAccess.Model.File, long> _fileRepo;
    private readonly Func<IDataEntityRepository<UploadTask, long>> _uploadTaskRepositoryFactory;

    public SynchronizationHelper(ILifetimeScope lifetimeScope,
        IDataEntityRepository<UploadTask, long> uploadTaskRepo, IDataEntityRepository<DataAccess.Model.File, long> fileRepo,
        Func<IDataEntityRepository<UploadTask, long>> uploadTaskRepositoryFactory) : base(lifetimeScope)
    {
        _uploadTaskRepo = uploadTaskRepo;
        _fileRepo = fileRepo;
        _uploadTaskRepositoryFactory = uploadTaskRepositoryFactory;
        // Work started through this executor waits until cloud work is possible and is limited to
        // 15 minutes.
        CloudActivityExecutor = ActivityExecutor.Create()
            .WithConditionalStart(CanDoCloudWorkAsync)
            .WithHealthCheck(CheckForCloudConnectionStamina)
            .WithTimeout(TimeSpan.FromMinutes(15))
            .WithLogging(Logger, LogLevel.Debug)
            .Build();
    }

    public ActivityExecutor CloudActivityExecutor { get; }

    /// <summary>
    /// Readiness is always judged for part uploads, whatever activity is being started.
    /// </summary>
    async Task<ActivityDirective> CanDoCloudWorkAsync()
    {
        return (await IsCloudActivityAvailableAsync(CloudActivity.PartUpload)).checkIsOk
            ? ISynchronizationHelper.PredefinedActivityDirectives.EverythingIsFineGoAhead
            : ISynchronizationHelper.PredefinedActivityDirectives.NoCloudServiceConnectionWaitPlease;
    }

    Task<ActivityDirective> CheckForCloudConnectionStamina()
    {
        // It is not that important to end a running(traveling) synchronization activity.
        return Task.FromResult(ISynchronizationHelper.PredefinedActivityDirectives.EverythingIsFineGoAhead);
    }

    public Task<(bool checkIsOk, string resultMessage)> IsCloudActivityAvailableAsync(CloudActivity cloudActivity)
    {
        // The checks run in a fixed order and only the first failure is reported. For example, a
        // service that is offline and unauthenticated gives only the not-accessible message.
        if (Context.Runtime.CloudServiceStatus != CloudServiceStatus.Online)
            return Task.FromResult((false, "Cloud service is not accessible!"));
        if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated)
            return Task.FromResult((false, "Not authenticated!"));
        if (Context.Runtime.ActiveInstallation == null)
            return Task.FromResult((false, "No installation!"));
        if (!Context.Runtime.HasCloudConfiguration)
            return Task.FromResult((false, "No cloud configuration!"));
        if (!Context.Runtime.HasValidLicense)
            return Task.FromResult((false, "No valid license!"));
        return Task.FromResult((true, "Ok"));
    }

    public async Task<(bool checkIsOk, string resultMessage)> CheckFileAccessibilityAsync(string filePath,
        string activityDescription, bool throwIfCheckFails = true, bool logIfCheckFails = true)
    {
        return await CheckFileAccessibilityAsync(fileId: null, filePath, activityDescription, throwIfCheckFails,
            logIfCheckFails);
    }

    public async Task<(bool checkIsOk, string resultMessage)> CheckFileAccessibilityAsync(DataAccess.Model.File? file,
        string activityDescription, bool throwIfCheckFails = true, bool logIfCheckFails = true)
    {
        // A null file gives a null id and path. File.Exists returns false for a null path, so the
        // result is the missing-file failure.
        return await CheckFileAccessibilityAsync(file?.Id, file?.Path,
            activityDescription,
            throwIfCheckFails, logIfCheckFails);
    }

    async Task<(bool isOk, string reason)> CheckFileAccessibilityAsync(long? fileId, string filePath,
        string activityDescription, bool throwIfCheckFails = true, bool logIfCheckFails = true)
    {
        // Starts as success, and each later branch can only replace it with a failure.
        var internalCheckResult = (isOk: true, String.Empty);
        if (!File.Exists(filePath))
        {
            internalCheckResult = (false, "File doesn't exist at specified path: '" + filePath + "'!");
        }
        else if ((await ((Func<IRepository<UploadTask, long>>)_uploadTaskRepositoryFactory).ScopeAsync<UploadTask, long>(async repository =>
                (await repository.QueryLazyAsync(uploadTask =>
                        (uploadTask.Status == FileTransferStatus.Waiting ||
                         uploadTask.Status == FileTransferStatus.InProgress) &&
                        uploadTask.Progress < 1))
                    .ToList())).Any(synchronizingFile =>
                synchronizingFile.FileId == fileId.GetValueOrDefault()))
        {
            // Reached when an upload task for this file is Waiting or InProgress with progress
            // below 1. The tasks are loaded through a fresh repository from the factory and
            // matched by id in memory. When only a path is given the id is null, and
            // GetValueOrDefault turns it into 0.
            internalCheckResult = (false, "The file is currently in a synchronization process!");
        }
        else
        {
            Stream? fileStream = null;
            try
            {
                // FileShare.ReadWrite lets the probe open a file that others are reading or
                // writing. Only an IOException, such as a sharing violation, counts as in use;
                // other exceptions propagate.
                fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (IOException)
            {
                internalCheckResult = (isOk:false, "The file is in-use by another process!");
            }
            finally
            {
                // The stream only probes access, so it is closed at once whether or not the open
                // succeeded.
                fileStream?.Close();
                if (fileStream != null) await fileStream.DisposeAsync();
            }
        }

        // Logging and throwing are controlled separately. With both off, the caller only gets the
        // failed tuple.
        if (!internalCheckResult.isOk & logIfCheckFails)
            Logger.LogInformation("Unable to {activityDescription} '{filePath}'. {reason}", activityDescription,
                filePath, internalCheckResult.Item2);
        ServiceExtensions.ThrowIf(!internalCheckResult.isOk & throwIfCheckFails, true,
            internalCheckResult.Item2);
        return internalCheckResult;
    }

    /// <summary>
    /// Hands the executor to the base class for disposal.
    /// </summary>
    protected override IEnumerable<object?> GetDisposableResources()
        => new[] {CloudActivityExecutor};
}
