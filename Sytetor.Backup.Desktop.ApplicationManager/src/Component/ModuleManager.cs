/*
 * Finds module interfaces in the application's own loaded assemblies, resolves each one from the
 * dependency-injection scope and then drives every module through initialization and run, pause,
 * resume or stop transitions. The list of loaded modules is the only state the methods share:
 * LoadModules fills it, and InitializeModulesAsync and SetModuleActivationStatusAsync walk it, so
 * LoadModules has to run first. Start-type actions go through modules in ascending type and load
 * order, while stop and pause go in the reverse order. Core and System module failures abort the
 * whole pass, but Business module failures only make the result false.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Reflection;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

public class ModuleManager
    : ComponentBase<IApplicationManagerContext>,
      IModuleManager
{
    #region Types
    #endregion
    #region Constructors
    public ModuleManager(ILifetimeScope lifetimeScope, IEventBus eventBus) : base(lifetimeScope)
    {
        this._eventBus = eventBus;
    }
    #endregion
    #region Fields
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Filled only by LoadModules, which clears it first, so calling LoadModules again replaces the
    /// set rather than adding duplicates.
    /// </summary>
    private readonly IList<IModule> _loadedModules = new List<IModule>();
    #endregion
    #region Methods

    /// <summary>
    /// GetTypes throws when any type in the assembly cannot be loaded, so one broken assembly gives
    /// no types at all instead of stopping discovery for the others.
    /// </summary>
    private Type[] TryGetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Library load error!");

            return Array.Empty<Type>();
        }
    }

    #endregion
    #region Methods (IModuleManager)

    public IEnumerable<IModule> LoadedModules => _loadedModules;

    public bool LoadModules()
    {
        var allLoadedAssemblies = AppDomain.CurrentDomain.GetAssemblies().OrderBy(item => item.FullName).ToList();
        // Keeps non-dynamic assemblies whose full name starts with the application prefix,
        // ignoring case, and drops the USNBackup assemblies. Dynamic assemblies are left out
        // before FullName is read.
        var filteredAssemblies = allLoadedAssemblies.Where(item => !item.IsDynamic && item.FullName.StartsWith("Sytetor.Backup.Desktop.", StringComparison.InvariantCultureIgnoreCase) && !item.FullName.StartsWith("Sytetor.Backup.Desktop.USNBackup", StringComparison.InvariantCultureIgnoreCase)).OrderBy(item => item.FullName).ToList();

        var accessibleTypes = new List<Type>();

        foreach (var eligibleAssembly in filteredAssemblies)
        {
            accessibleTypes.AddRange(TryGetTypes(eligibleAssembly));
        }

        // Only interfaces that extend IModule are kept, and IModule itself and
        // IApplicationManagerModule are excluded. The container is asked for each interface, so
        // each registered implementation becomes one loaded module.
        var loadableTypes = accessibleTypes.Where(type => typeof(IModule).IsAssignableFrom(type) && type.IsInterface && type != typeof(IApplicationManagerModule) && type != typeof(IModule)).ToList();

        _loadedModules.Clear();

        foreach (var moduleType in loadableTypes)
        {
            try
            {
                // A failed resolve is logged and skipped, so one missing registration does not
                // stop the other modules from loading.
                IModule? registeredModule = Context.Services.ServiceScope.Resolve(moduleType) as IModule;

                _loadedModules.Add(registeredModule);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unable to load module '{moduleTypeName}'!", moduleType.Name);
            }
        }

        // The result is true even when some or all modules failed to resolve, because those
        // failures are only logged.
        return true;
    }

    public async Task<bool> InitializeModulesAsync()
    {
        // Sorts by the numeric value of the module type, then by LoadOrder, so every module of a
        // lower type is initialized before any module of a higher type.
        foreach (IModule module in _loadedModules.OrderBy((IModule module) => (int)module.Type).ThenBy((IModule module) => module.LoadOrder))
        {
            // Modules that are already Initialized or further along are skipped. A failed
            // initialization throws only for Core, System or database-backup modules. Any other
            // module that fails stays in its status and is just reported by the debug log below.
            if (module.Status < ModuleStatus.Initialized && !await module.InitializeAsync(this) && (module.Type == ModuleType.Core || module.Type == ModuleType.System || module is IDatabaseBackupModule))
            {
                throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService, ActivityDomain.Core, ActivityCharacteristics.Execute, ActivityExceptionType.InvalidOperation, 0L, "", $"Unable to initialize a {module.Type.ToString().ToLowerInvariant()} module: {module.Name}.");
            }

            Logger.LogDebug("Module '{Name} /{ModuleTypeName}' is {Status}.", module.Name ?? module.GetType().Name, module.Type, module.Status);
        }

        return true;
    }

    public async Task<bool> SetModuleActivationStatusAsync(ApplicationAction applicationAction, string reason, bool ignoreLicenseCheck)
    {
        try
        {

            // The public call always covers all three module types. Any exception that escapes
            // comes from a Core or System module, because Business failures are caught inside the
            // loop.
            return await SetModuleActivationStatusInternalAsync(applicationAction, reason, ignoreLicenseCheck, [ModuleType.Core, ModuleType.System, ModuleType.Business]);
        }
        catch (ActivityException ex)
        {
            // Fallback path: stops only the Business modules, with the license check bypassed, and
            // names ex.SourceComponent in the reason. Core and System modules are left as they
            // are.
            await SetModuleActivationStatusInternalAsync(ApplicationAction.Stop, "A required module (" + ex.SourceComponent.Name + ") didn't start properly!", true, [ModuleType.Business]);

            return false;
        }
        catch
        {
            await SetModuleActivationStatusInternalAsync(ApplicationAction.Stop, "A required module didn't start properly!", true, [ModuleType.Business]);

            return false;
        }
        finally
        {
            // Runs after success or failure, so a Stop request always ends with a garbage
            // collection.
            if (applicationAction == ApplicationAction.Stop)
            {
                Context.Runtime.CollectGarbage(true, true);
            }
        }
    }

    private async Task<bool> SetModuleActivationStatusInternalAsync(ApplicationAction applicationAction, string reason, bool ignoreLicenseCheck, ModuleType[] moduleTypes)
    {
        if (moduleTypes == null)
        {
            // A null array means every module type, the same set the public method passes.
            moduleTypes = [ModuleType.Core, ModuleType.System, ModuleType.Business];
        }

        // Licences count only while the bucket is active and unexpired. None is always added,
        // so a module requiring None always passes. With no licence data, the list holds only
        // None.
        List<LicenseType> activeLicenseTypes = (Context.Configuration.ServiceLicense?.Licenses ?? Array.Empty<LicenseItem>()).Where((LicenseItem license) => Context.Configuration.ServiceLicense.BucketStatus == BucketStatus.Active && Context.Configuration.ServiceLicense.BucketExpireDate > DateTime.Now && license.Status == LicenseStatus.Active && license.ExpireDate > DateTime.Now).Select((LicenseItem license) => license.LicenseType).Union(new LicenseType[] { LicenseType.None }).ToList();

        if (applicationAction == ApplicationAction.Stop || applicationAction == ApplicationAction.Pause)
        {
            // Pending bus messages are dropped before any module is paused or stopped.
            _eventBus.ClearMessages();
        }

        // Stop and Pause reverse the start order: the highest type and load order go first, so
        // modules started last are halted first.
        IOrderedEnumerable<IModule> orderedLoadedModules = ((applicationAction == ApplicationAction.Stop || applicationAction == ApplicationAction.Pause) ? (from module in _loadedModules.Where((IModule module) => moduleTypes.Contains(module.Type))
                                                                                                                                                                              orderby (int)module.Type descending, module.LoadOrder descending
                                                                                                                                                                              select module) : from module in _loadedModules.Where((IModule module) => moduleTypes.Contains(module.Type))
                                                                                                                                                                                                                                                                                      orderby (int)module.Type, module.LoadOrder
                                                                                                                                                                                                                                                                                      select module);

        List<(IModule module, bool success, Exception ex)> moduleStatusChangeResults = new List<(IModule, bool, Exception)>();

        foreach (var module in orderedLoadedModules)
        {
            // None is always in the active list, so this makes the licence test pass.
            LicenseType requiredLicenseType = (ignoreLicenseCheck ? LicenseType.None : module.RequiredLicense);

            (string statusDescription, string action, Func<object?, Task<bool>>? statusChanger, LogLevel logLevel) = (string.IsNullOrEmpty(reason) ? $"{applicationAction} requested by application" : reason, applicationAction.ToString(), null, LogLevel.Debug);


            try
            {
                if (module.Status == ModuleStatus.Disabled)
                {
                    statusDescription = module.StatusDescription ?? "";
                    action = "Disable";
                    logLevel = LogLevel.Warning;
                }
                else if (module.Type == ModuleType.Core || module.Type == ModuleType.System)
                {
                    statusDescription = $"{module.Type} modules should always be running";
                    statusChanger = ((module.Status != ModuleStatus.Running) ? new Func<object?, Task<bool>>(requester => StartOrResumeAsync(module, requester, true)) : null);
                }
                else if (applicationAction == ApplicationAction.Stop)
                {
                    // A stop uses the module's own interruption delegate and skips the license
                    // test. A null delegate means nothing to do.
                    statusChanger = module.ServiceInterruptionAction;
                }
                else if (!activeLicenseTypes.Any((LicenseType licenseType) => licenseType >= requiredLicenseType))
                {
                    statusDescription = "Required license not found!";
                    action = "Disable";
                    statusChanger = module.DisableAsync;
                    logLevel = LogLevel.Warning;
                }
                else if (applicationAction == ApplicationAction.Resume || applicationAction == ApplicationAction.Run)
                {
                    statusChanger = ((module.Status != ModuleStatus.Running) ? new Func<object?, Task<bool>>(requester => StartOrResumeAsync(module, requester, false)) : null);
                }
                else if (applicationAction == ApplicationAction.Pause)
                {
                    statusChanger = ((module.Status == ModuleStatus.Running) ? new Func<object?, Task<bool>>(module.PauseAsync) : null);
                }

                // No changer, as for a disabled module or a Pause on a module that isn't running,
                // counts as success. A changer that returns false becomes an exception, so it is
                // logged and recorded like a throw.
                if (!await (statusChanger?.Invoke(this) ?? Task.FromResult(result: true)))
                {
                    throw new Exception("Module " + action.ToLowerInvariant() + " failed!");
                }

                Logger.Log(logLevel, "Module '{ModuleName} /{ModuleTypeName}' is {ModuleStatus} : {ModuleStatusReason}", module.Name ?? module.GetType().Name, module.Type, module.Status, statusDescription);
                moduleStatusChangeResults.Add((module, item2: true, null));
            }
            catch (Exception ex2)
            {
                Logger.LogError(ex2, "Module '{ModuleName} /{ModuleTypeName}' is {ModuleStatus} : {ExceptionMessage}", module.Name ?? module.GetType().Name, module.Type, module.Status, ex2.Message);
                moduleStatusChangeResults.Add((module, item2: false, ex2));
                // Rethrowing ends the loop at once, so the modules still waiting are not
                // processed, and the exception reaches the outer handler.
                if (module.Type == ModuleType.Core || module.Type == ModuleType.System)
                {
                    throw;
                }
            }
        }

        // True only when every processed module succeeded. An empty selection also gives true.
        return !moduleStatusChangeResults.Where(((IModule module, bool success, Exception ex) statusChangeResult) => statusChangeResult.ex != null || !statusChangeResult.success).ToList().Any();
    }

    /// <summary>
    /// Enables a runtime-disabled module and initializes one below Initialized before starting it.
    /// Each of those two checks passes its result to ThrowIf.
    /// </summary>
    private async Task<bool> StartOrResumeAsync(IModule module, object? requester, bool throwOnFailure)
    {
        (module.Status == ModuleStatus.DisabledByRuntime && !await module.EnableAsync(this)).ThrowIf(true, "Unable to enable the module!");

        (module.Status < ModuleStatus.Initialized && !await module.InitializeAsync(this)).ThrowIf(true, "Module initialization failed!");

        bool result;

        // A paused module is resumed with this manager as the argument. Otherwise it is started
        // with the requester that was passed in.
        if (module.Status == ModuleStatus.Paused)
        {
            result = await module.ResumeAsync(this);
        }
        else
        {
            result = await module.StartAsync(requester);
        }

        // Only the Core and System path sets throwOnFailure, so only those modules raise an
        // activity exception here. Business modules just return false.
        if (!result && throwOnFailure)
        {
            throw Context.MessageFactory.CreateActivityException(module, ActivityOrigin.LocalService, ActivityDomain.Core, ActivityCharacteristics.Execute, ActivityExceptionType.InvalidOperation, 0L, "", $"Unable to run/resume {module.Type.ToString().ToLowerInvariant()} module '{module.Name}'.");
        }

        return result;
    }

    #endregion
}
