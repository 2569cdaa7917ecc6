/*
 * Declares a context-bound component that exposes its loaded IModule instances, loads them
 * synchronously, initializes them asynchronously and sets their activation status.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

public interface IModuleManager : IComponent<IApplicationManagerContext>
{
    IEnumerable<IModule> LoadedModules { get; }

    bool  LoadModules();

    Task<bool> InitializeModulesAsync();

    /// <summary>
    /// Takes an ApplicationAction, a free-text reason and the ignoreLicenseCheck flag.
    /// </summary>
    Task<bool> SetModuleActivationStatusAsync(ApplicationAction applicationAction, string reason, bool ignoreLicenseCheck);
}
