/*
 * Declares the configuration module, whose constructor passes the Autofac lifetime scope to its
 * base class and assigns fixed identity and classification values.
 */
using System;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Configuration;

public class ConfigurationModule : ModuleBase<IConfigurationContext>, IConfigurationModule
{
    public ConfigurationModule(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
        // The identifier is parsed from a constant literal, so every instance gets the same value.
        Id = Guid.Parse("{37135763-F8A7-43D4-B019-68F34D9C63ED}");
        Name = "Configuration Module";
        RequiredLicense = LicenseType.Connect;
        Status = ModuleStatus.Loaded;
        Type = ModuleType.Platform;
        LoadOrder = 2;
    }
}
