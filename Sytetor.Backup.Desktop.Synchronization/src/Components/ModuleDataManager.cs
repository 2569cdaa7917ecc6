/*
 * Asks the file upload service to clear its upload tasks, using a request built by the
 * synchronization context's message factory, and keeps the service's boolean answer so callers can
 * read it later without repeating the call.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Synchronization.Components;

public class ModuleDataManager : ComponentBase<ISynchronizationContext>, IModuleDataManager
{
    private readonly IFileUploadService _fileUploadService;
    public ModuleDataManager(ILifetimeScope lifetimeScope, IFileUploadService fileUploadService) : base(lifetimeScope)
    {
        _fileUploadService = fileUploadService;
    }
    public bool IsCorruptDataProcessed { get; private set; } = false;

    public async Task<bool> CleanUpCorruptDataAsync()
    {
        var response = await _fileUploadService.ClearUploadTasksAsync(Context.MessageFactory.CreateServiceRequest(this));
        // Starts false and is overwritten on every call, so a later false answer resets it even
        // after an earlier success.
        IsCorruptDataProcessed = response.Data;
        return IsCorruptDataProcessed;
    }
}
