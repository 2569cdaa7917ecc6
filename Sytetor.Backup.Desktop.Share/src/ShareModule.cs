/*
 * Defines the share feature as a module: the constructor passes the lifetime scope to the base
 * class, sets a fixed identity, no license requirement and a stopped status, and keeps the
 * injected share service.
 */
using System;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Services;

namespace Sytetor.Backup.Desktop.Share;

public class ShareModule : ModuleBase<IShareContext>, IShareModule
{
    private readonly IShareService _shareService;

    public ShareModule(ILifetimeScope lifetimeScope, IShareService shareService) : base(lifetimeScope)
    {
        // The Id is parsed from a constant string, so every instance reports the same Id.
        Id = Guid.Parse("{BB85B877-35E9-49A1-AA0D-C3A0A00FCD01}");
        Name = "Share Module";
        RequiredLicense = LicenseType.None;
        // Each new instance starts in the stopped state.
        Status = ModuleStatus.Stopped;

        _shareService = shareService;
    }
}
