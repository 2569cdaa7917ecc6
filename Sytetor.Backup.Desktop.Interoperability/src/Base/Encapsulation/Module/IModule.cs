using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

/// <summary>
/// The module kind, exposed through IModule.Type.
/// </summary>
public enum ModuleType
{
    Core,
    System,
    Business,
    Mediator,
    Platform,
}

/// <summary>
/// DisabledByRuntime is kept apart from Disabled so that a module the runtime switched off can be
/// told apart from one that was disabled on request.
/// </summary>
public enum ModuleStatus
{
    Idle,
    Initialized,
    Running,
    Paused,
    Stopped,
    Faulted,
    Disabled,
    DisabledByRuntime,
    Busy,
    Loaded = Idle,
}

/// <summary>
/// Every lifecycle method takes the requester and returns a success flag instead of throwing, so
/// callers have to check the returned boolean.
/// </summary>
public interface IModule : IComponent
{
    /// <summary>
    /// Gets the type of the module.
    /// </summary>
    public ModuleType Type { get; }
    
    /// <summary>
    /// Gets the delegate that will be executed if the module runtime
    /// is interrupted.
    /// </summary>
    public Func<object, Task<bool>> ServiceInterruptionAction { get; }
    
    /// <summary>
    /// Gets the delegate that will be invoked if the module runtime
    /// is restored.
    /// </summary>
    public Func<object, Task<bool>> ServiceRestoreAction { get; }
    
    /// <summary>
    /// Gets the minimum required license type for running the module.
    /// </summary>
    public LicenseType RequiredLicense { get; }
    
    /// <summary>
    /// Gets the status of the module.
    /// </summary>
    public ModuleStatus Status { get; }
        
    /// <summary>
    /// Gets the status description.
    /// </summary>
    public string StatusDescription { get; }

    /// <summary>
    /// Gets the preferred load order.
    /// </summary>
    public int LoadOrder { get; }

    /// <summary>
    /// When receives a request it disables the module.
    /// </summary>
    /// <param name="requester">The requster of the request</param>
    /// <returns>A boolean value indicating a successful outcome</returns>
    public Task<bool> DisableAsync(object requester);
        
    /// <summary>
    /// When receives a request it enables the module.
    /// </summary>
    /// <param name="requester">The requster of the request</param>
    /// <returns>A boolean value indicating a successful outcome</returns>
    public Task<bool> EnableAsync(object requester);
        
    /// <summary>
    /// When receives a request it initializes the module
    /// </summary>
    /// <param name="requester">The requster of the request</param>
    /// <returns>A boolean value indicating a successful outcome</returns>
    public Task<bool> InitializeAsync(object requester);

    /// <summary>
    /// When receives a request it starts the module
    /// </summary>
    /// <param name="requester">The requster of the request</param>
    /// <returns>A boolean value indicating a successful outcome</returns>
    public Task<bool> StartAsync(object requester);

    /// <summary>
    /// When receives a request it stops the module
    /// </summary>
    /// <param name="requester">The requster of the request</param>
    /// <returns>A boolean value indicating a successful outcome</returns>
    public Task<bool> StopAsync(object requester);
        
    /// <summary>
    /// When receives a request it pauses the module
    /// </summary>
    /// <param name="requester">The requster of the request</param>
    /// <returns>A boolean value indicating a successful outcome</returns>
    public Task<bool> PauseAsync(object requester);
        
    /// <summary>
    /// When receives a request it resumes the module
    /// </summary>
    /// <param name="requester">The requster of the request</param>
    /// <returns>A boolean value indicating a successful outcome</returns>
    public Task<bool> ResumeAsync(object requester);
}
