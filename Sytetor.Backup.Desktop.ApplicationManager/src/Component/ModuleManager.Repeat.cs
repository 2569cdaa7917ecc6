/*
 * Finds module interfaces in the non-dynamic assemblies loaded in the current domain, resolves
 * each one from the Autofac service scope, and keeps the results in one shared list. That list is
 * filled by LoadModules and read by InitializeModulesAsync and the activation methods, so
 * LoadModules must run first or the other methods do nothing. Initialization and starting walk the
 * modules by numeric type and then load order, and stop and pause walk them in reverse. Activation
 * checks licenses, keeps dependency-validation and backup-storage modules running, and falls back
 * to stopping backup providers when a required module fails.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using AutofacResolutionExtensions = Autofac.ResolutionExtensions;


using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component
{
    /// <summary>
    /// Discovers, initializes and switches modules on or off for the application manager, with the
    /// logger and service context coming from the base component.
    /// </summary>
    public class ModuleManager : ComponentBase<IApplicationManagerContext>
                                , IModuleManager
    {
        private readonly IEventBus _eventBus;
        /// <summary>
        /// The shared module list that every other method reads. LoadModules clears it on each
        /// call, so reloading replaces the modules instead of adding to them.
        /// </summary>
        private readonly IList<IModule> _loadedModules = new List<IModule>();


        public ModuleManager(ILifetimeScope lifetimeScope, IEventBus eventBus)
            : base(lifetimeScope)
        {
            _eventBus = eventBus;
        }


        /// <summary>
        /// Reads an assembly's types without letting one bad assembly end the scan. Any exception
        /// is logged and gives an empty array, so the whole assembly adds no types, even ones that
        /// would have loaded.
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
        public IEnumerable<IModule> LoadedModules => _loadedModules;
        public bool LoadModules()
        {
            // Sorting by full name fixes the scan order, so the types and modules come out the
            // same way on every run.
            var applicationAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                                                               .OrderBy(item => item.FullName)
                                                               .ToList();

            // Dynamic assemblies are left out, as are the two named assemblies. The name match
            // ignores case and matches any part of the full name.
            var moduleAssemblies = applicationAssemblies.Where(item => item.IsDynamic == false
                                                                       && item.FullName.Contains("Sytetor.Backup.Desktop.USNBackup", StringComparison.InvariantCultureIgnoreCase) == false
                                                                       && item.FullName.Contains("Sytetor.Backup.Desktop.VersionManager", StringComparison.InvariantCultureIgnoreCase) == false)
                                                        .OrderBy(item => item.FullName)
                                                        .ToList();
            var noneModuleAssemblies = applicationAssemblies.Except(moduleAssemblies).ToList();

            List<Type> assemblyTypes = new List<Type>();

            foreach (var moduleAssembly in moduleAssemblies)
            {
                assemblyTypes.AddRange(TryGetTypes(moduleAssembly));
            }

            // Only interfaces that extend IModule are kept, not IModule itself or
            // IApplicationManagerModule. The container picks the concrete class for each
            // interface.
            List<Type> moduleTypes = assemblyTypes.Where(type => typeof(IModule).IsAssignableFrom(type)
                                                                 && type.IsInterface
                                                                 && type != typeof(IApplicationManagerModule)
                                                                 && type != typeof(IModule))
                                                 .ToList();

            _loadedModules.Clear();

            foreach (var moduleType in moduleTypes)
            {
                try
                {
                    // A failed resolve is logged and skipped, so a module with no registration
                    // leaves only that module out. The method still returns true.
                    var module = AutofacResolutionExtensions.Resolve(Context.Services.ServiceScope, moduleType) as IModule;

                    _loadedModules.Add(module);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Unable to load module '{moduleTypeName}'!", moduleType.Name);
                }
            }

            return true;
        }
        public async Task<bool> InitializeModulesAsync()
        {
            // Initializes modules by numeric module type and then by load order within a type, so
            // lower type values are ready before higher ones.
            foreach (IModule module in _loadedModules.OrderBy(module => (int)module.Type)
                                                     .ThenBy(module => module.LoadOrder))
            {
                // Status values are compared by order, so a module already at Initialized or later
                // is skipped and a repeat call does not initialize it twice.
                if (module.Status < ModuleStatus.Initialized)
                {
                    var moduleInitialized = await module.InitializeAsync(this);

                    // A failed init is fatal only for dependency-validation, backup-storage or
                    // database backup modules. Any other failing module is logged below with its
                    // status, and the loop goes on.
                    if (moduleInitialized == false
                        && (module.Type == ModuleType.DependencyValidation
                            || module.Type == ModuleType.BackupStorage
                            || module is IDatabaseBackupModule))
                    {
                        // Throwing ends the loop, so modules later in the order are left
                        // uninitialized.
                        throw Context.MessageFactory.CreateActivityException(this,
                                                                              ActivityOrigin.System,
                                                                              ActivityDomain.ApplicationManager,
                                                                              ActivityCharacteristics.Module,
                                                                              ActivityExceptionType.Initialization,
                                                                              0,
                                                                              "",
                                                                              $"Unable to initialize a {module.Type.ToString().ToLowerInvariant()} module: {module.Name}.",
                                                                              null);
                    }
                }

                Logger.LogDebug("Module '{Name}' is {Status}.", module.Name ?? module.GetType().Name, module.Status);
            }

            return true;
        }


        /// <summary>
        /// Applies the action to all three module types. If a container module's failure escapes,
        /// only backup providers are stopped, without a license check, and false is returned. On
        /// Stop a compacting collection is requested whether the call succeeded or not.
        /// </summary>
        public async Task<bool> SetModuleActivationStatusAsync(ApplicationAction applicationAction, string? reason, bool ignoreLicenseCheck)
        {
            try
            {
                return await SetModuleActivationStatusInternalAsync(applicationAction, reason, ignoreLicenseCheck, new[] { ModuleType.DependencyValidation,
                                                                                                                           ModuleType.BackupStorage,
                                                                                                                           ModuleType.BackupProvider });
            }
            catch (ActivityException ex)
            {
                // The exception's source component gives the module name for the stop reason.
                await SetModuleActivationStatusInternalAsync(ApplicationAction.Stop, $"A required module ({ex.SourceComponent.Name}) didn't start properly!", true, new[] { ModuleType.BackupProvider });

                return false;
            }
            catch
            {
                await SetModuleActivationStatusInternalAsync(ApplicationAction.Stop, "A required module didn't start properly!", true, new[] { ModuleType.BackupProvider });

                return false;
            }
            finally
            {
                if (applicationAction == ApplicationAction.Stop)
                {
                    Context.Runtime.CollectGarbage(immediate: true, compacting: true);
                }
            }
        }
        /// <summary>
        /// Runs one application action over the modules of the given types and returns true only if
        /// no module failed. Failures of dependency-validation or backup-storage modules are
        /// rethrown to the caller.
        /// </summary>
        private async Task<bool> SetModuleActivationStatusInternalAsync(ApplicationAction applicationAction, string? reason, bool ignoreLicenseCheck, ModuleType[] moduleTypes)
        {
            if (moduleTypes == null)
            {
                moduleTypes = new[] { ModuleType.DependencyValidation,
                                      ModuleType.BackupStorage,
                                      ModuleType.BackupProvider };
            }

            // Bucket and license must both be active or valid and not yet expired. Free is always
            // added, and Union removes duplicates. Example: an active bucket with one valid
            // Premium license gives {Premium, Free}, and an expired bucket gives just {Free}. If
            // ServiceLicense is null the list is empty, so the filter never runs.
            var activeLicenseTypes = (Context.Configuration.ServiceLicense?.Licenses ?? Array.Empty<LicenseItem>())
                .Where(license => Context.Configuration.ServiceLicense.BucketStatus == BucketStatus.Active
                                  && Context.Configuration.ServiceLicense.BucketExpireDate > DateTime.Now
                                  && license.Status == LicenseStatus.Valid
                                  && license.ExpireDate > DateTime.Now)
                .Select(license => license.LicenseType)
                .Union(new LicenseType[] { LicenseType.Free })
                .ToList();

            // Queued event messages are dropped before stopping or pausing.
            if (applicationAction == ApplicationAction.Stop || applicationAction == ApplicationAction.Pause)
            {
                _eventBus.ClearMessages();
            }

            // Stop and pause use the reverse of the start order, highest type and load order
            // first, so modules started last are stopped first.
            IOrderedEnumerable<IModule> modulesToRun = (applicationAction == ApplicationAction.Stop || applicationAction == ApplicationAction.Pause)
                ? _loadedModules.Where(module => moduleTypes.Contains(module.Type))
                                .OrderByDescending(module => (int)module.Type)
                                .ThenByDescending(module => module.LoadOrder)
                : _loadedModules.Where(module => moduleTypes.Contains(module.Type))
                                .OrderBy(module => (int)module.Type)
                                .ThenBy(module => module.LoadOrder);

            var moduleStatusChangeResults = new List<(IModule Module, bool IsSuccessful, Exception? Error)>();

            foreach (var module in modulesToRun)
            {
                // Ignoring the license check lowers the need to Free. Free is always in the active
                // set, so the check below then passes.
                LicenseType requiredLicenseType = ignoreLicenseCheck ? LicenseType.Free : module.RequiredLicense;

                (string? Message, string Action, Func<object, Task<bool>>? action, LogLevel logLevel) activity = ((string.IsNullOrEmpty(reason) ? $"{applicationAction} requested by application" : reason),
                                                                                                                  applicationAction.ToString(),
                                                                                                                  null,
                                                                                                                  LogLevel.Debug);

                try
                {
                    // The branch order matters. A faulted module gets no action and is only logged
                    // as a warning, with its status description as the reason.
                    if (module.Status == ModuleStatus.Faulted)
                    {
                        activity.Message = module.StatusDescription ?? "";
                        activity.Action = "Disable";
                        activity.logLevel = LogLevel.Warning;
                    }
                    // Don't allow any container module to be disabled.
                    else if (module.Type == ModuleType.DependencyValidation
                             || module.Type == ModuleType.BackupStorage)
                    {
                        // Container modules are started if not running, whatever the action. So
                        // Stop and Pause never stop them.
                        activity.Message = $"{module.Type} modules should always be running";
                        activity.action = module.Status == ModuleStatus.Running ? null : async requester => await module.StartAsync(requester);
                    }
                    else if (applicationAction == ApplicationAction.Stop)
                    {
                        // On Stop the module supplies its own interruption action, and it may be
                        // null, which means no change.
                        activity.action = module.ServiceInterruptionAction;
                    }
                    else if (activeLicenseTypes.Any(license => license >= requiredLicenseType) == false)
                    {
                        activity.Message = "Required license not found!";
                        activity.Action = "Disable";
                        activity.action = module.DisableAsync;
                        activity.logLevel = LogLevel.Warning;
                    }
                    else if (applicationAction == ApplicationAction.Reset
                             || applicationAction == ApplicationAction.Initialize)
                    {
                        // For Reset or Initialize, a module that is not running is enabled if
                        // disabled and initialized if below Initialized. It is then resumed if
                        // stopped, or else started.
                        activity.action = module.Status == ModuleStatus.Running ? null : async requester =>
                        {
                            ServiceExtensions.ThrowIf(module.Status == ModuleStatus.Disabled && (await module.EnableAsync(this)) == false, true, "Unable to enable the module!", null);

                            ServiceExtensions.ThrowIf(module.Status < ModuleStatus.Initialized && (await module.InitializeAsync(this)) == false, true, "Module initialization failed!", null);

                            if (module.Status == ModuleStatus.Stopped)
                            {
                                return await module.ResumeAsync(this);
                            }
                            else
                            {
                                return await module.StartAsync(requester);
                            }
                        };
                    }
                    else if (applicationAction == ApplicationAction.Pause)
                    {
                        // Only a running module is paused. Any action not matched above leaves the
                        // action null and the module as it is.
                        activity.action = module.Status == ModuleStatus.Running
                            ? module.PauseAsync
                            : null;
                    }

                    // A null action counts as success. A false result throws using the action
                    // label, for example "Module disable failed!".
                    if ((await (activity.action?.Invoke(this) ?? Task.FromResult(true))) == false)
                    {
                        throw new Exception($"Module {activity.Action.ToLowerInvariant()} failed!");
                    }

                    Logger.Log(activity.logLevel, "{ModuleTypeName} module '{ModuleName}' is {ModuleStatus} : {ModuleStatusReason}", module.Type, module.Name ?? module.GetType().Name, module.Status, activity.Message);
                    moduleStatusChangeResults.Add((module, true, null));
                }
                catch (Exception ex)
                {
                    // The failure is logged as an error and also at the activity's own log level
                    // with the exception message as the reason.
                    Logger.LogError(ex, "Module '{ModuleName}' is {ModuleStatus} : {ExceptionMessage}", module.Name ?? module.GetType().Name, module.Status, ex.Message);
                    Logger.Log(activity.logLevel, "{ModuleTypeName} module '{ModuleName}' is {ModuleStatus} : {ModuleStatusReason}", module.Type, module.Name ?? module.GetType().Name, module.Status, ex.Message);

                    moduleStatusChangeResults.Add((module, false, ex));

                    // A container module failure ends the loop and goes to the public method's
                    // fallback. Other failures are recorded and the loop goes on.
                    if (module.Type == ModuleType.DependencyValidation
                        || module.Type == ModuleType.BackupStorage)
                    {
                        throw;
                    }
                }
            }

            // Returns true when every recorded result succeeded without an error, and also when no
            // module matched.
            return moduleStatusChangeResults.Where(statusChangeResult => statusChangeResult.Error != null || statusChangeResult.IsSuccessful == false).ToList().Any() == false;
        }
    }
}
