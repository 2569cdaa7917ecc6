using System.Reflection;
using Autofac;
using Sytetor.Backup.Desktop.EmailBackup;
using Sytetor.Backup.Desktop.EmailBackup.Component;
using Sytetor.Backup.Desktop.EmailBackup.Context;
using Sytetor.Backup.Desktop.EmailBackup.Factory;
using Sytetor.Backup.Desktop.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Tests.Archive;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Tests.TaskScheduling;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Tests.EmailBackup;

/// <summary>
/// E-mail backup settings through the e-mail backup service, registered as the agent's
/// Startup.RegisterEmailBackupModule registers it, with its session manager.
/// </summary>
[Collection(AgentHost.Collection)]
public class EmailBackupTests : IAsyncLifetime
{
    private IContainer _container = null!;
    private IEmailBackupService _service = null!;

    public static void RegisterEmailBackupModule(ContainerBuilder builder)
    {
        builder.RegisterType<EmailBackupModule>().As<IEmailBackupModule>().SingleInstance();
        builder.RegisterType<EmailBackupService>().As<IEmailBackupService>().SingleInstance();
        builder.RegisterType<EmailBackupContext>().As<IEmailBackupContext>().SingleInstance();
        builder.RegisterType<EmailBackupObjectFactory>().As<IEmailBackupObjectFactory>().SingleInstance();
        builder.RegisterType<EmailBackupMessageFactory>().As<IEmailBackupMessageFactory>().SingleInstance();
        builder.RegisterType<EmailBackupEventFactory>().As<IEmailBackupEventFactory>().SingleInstance();
        builder.RegisterType<EmailBackupSessionManager>().As<IEmailBackupSessionManager>().SingleInstance();
    }

    public async Task InitializeAsync()
    {
        var builder = AgentHost.CreateBuilder(new RecordingPublisher());
        CloudHost.RegisterCommunication(builder);
        RegisterEmailBackupModule(builder);
        // The file system, installation, event and shadow-copy services are other parts'; these jobs do not call them.
        builder.RegisterInstance(DispatchProxy.Create<IFileSystemDiscoveryService, ArchiveTests.NotUsed>()).ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IFileSystemSearchService, ArchiveTests.NotUsed>()).ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IFileSystemCloudService, ArchiveTests.NotUsed>()).ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IInstallationService, ArchiveTests.NotUsed>()).ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IConsumer<SynchronizationEvent>, ArchiveTests.NotUsed>()).ExternallyOwned();
        builder.RegisterInstance(DispatchProxy.Create<IVSSHelper, ArchiveTests.NotUsed>()).ExternallyOwned();
        _container = builder.Build();
        await CloudHost.SignInAsync(_container);
        _service = _container.Resolve<IEmailBackupService>();
    }

    public Task DisposeAsync()
    {
        _container.Dispose();
        return Task.CompletedTask;
    }

    private void SetAccountPolicy(bool allowEmailBackup, EmailBackupMethod method) =>
        ((GlobalConfiguration)_container.Resolve<IGlobalConfiguration>()).AccountPolicy =
            new AccountPolicy { AllowEmailBackup = allowEmailBackup, EmailBackupMethod = method, EmailBackupFrequency = TimeSpan.FromHours(24) };

    private async Task<EmailBackupMode> WriteAndReadModeAsync(EmailBackupMode mode)
    {
        var written = await _service.UpdateEmailBackupSettingsAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            new EmailBackupSettings { EmailBackupMode = mode, EmailBackupFrequency = TimeSpan.FromHours(24) }));
        Assert.True(written.Data);
        var read = await _service.GetEmailBackupSettingsAsync(_service.Context.MessageFactory.CreateServiceRequest(this));
        Assert.Equal(TimeSpan.FromHours(24), read.Data.EmailBackupFrequency);
        return read.Data.EmailBackupMode;
    }

    [Fact]
    public async Task SettingsAreWrittenAndReadBack()
    {
        SetAccountPolicy(allowEmailBackup: true, EmailBackupMethod.Manual);

        Assert.Equal(EmailBackupMode.Manual, await WriteAndReadModeAsync(EmailBackupMode.Manual));
        Assert.Equal(EmailBackupMode.Disabled, await WriteAndReadModeAsync(EmailBackupMode.Disabled));
    }

    [Theory]
    [InlineData(true, EmailBackupMethod.Automatic)]
    [InlineData(false, EmailBackupMethod.Manual)]
    public async Task ModeIsAuto_WhenTheAccountPolicyRunsTheBackupOrDoesNotAllowIt(bool allowEmailBackup, EmailBackupMethod method)
    {
        SetAccountPolicy(allowEmailBackup, method);

        Assert.Equal(EmailBackupMode.Auto, await WriteAndReadModeAsync(EmailBackupMode.Manual));
    }
}
