/*
 * Describes the integration domain as a module: the constructor passes the Autofac lifetime scope
 * to ModuleBase and sets a fixed identity, license requirement, status, type and load order.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Context;
using System;

namespace Sytetor.Backup.Desktop.Integration;

public class IntegrationModule : ModuleBase<IIntegrationContext>, IIntegrationModule
{
    public IntegrationModule(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
        // Parsing a constant Guid gives the module the same Id on every run.
        Id = Guid.Parse("{1FBD59DD-C453-4BBB-9B05-B6BFFA9A4108}");
        Name = "Integration Module";
        RequiredLicense = LicenseType.None;
        Status = ModuleStatus.Idle;
        Type = ModuleType.Business;
        LoadOrder = 0;
    }
}
