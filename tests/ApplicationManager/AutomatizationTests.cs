using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Tests.DatabaseBackup;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;
using FolderAutomatization = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service.IActivityAutomatizationManager;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

/// <summary>The unattended set-up that an appconfig.json in the workspace asks for at start.</summary>
[Collection("Agent container")]
public class AutomatizationTests
{
    [Fact]
    public async Task AppConfig_SignsInInstallsAndAddsTheListedFolder_AndItsDatabaseTaskIsRefusedWithoutAProfessionalLicence()
    {
        var folder = Directory.CreateTempSubdirectory("auto-folder-").FullName;
        var configPath = Path.Join(IRuntimeInfo.WorkspacePathS, "appconfig.json");
        Directory.CreateDirectory(IRuntimeInfo.WorkspacePathS);
        System.IO.File.WriteAllText(configPath, $$"""
            { "runwithAutomatizatiedConfigFile": true, "user": { "email": "{{CloudStandIn.User}}", "password": "{{CloudStandIn.Password}}" },
              "folders": [ "{{folder}}", "{{folder}}-missing" ],
              "databasebackuptasks": [ { "taskName": "nightly", "backupTempDirectory": "{{folder}}",
                "databaseConnectionInfo": { "databaseType": {{(int)DatabaseServerType.MySqlServer}}, "serverAddress": "{{TestDatabases.MariaDbAddress}}", "userName": "{{TestDatabases.User}}", "password": "{{TestDatabases.Password}}" },
                "databasesToBackup": [ "{{TestDatabases.Name}}" ], "scheduleInfo": { "days": [], "months": [] } } ] }
            """);
        CoreContainer.DeleteDatabases();
        using var agent = new StartupContainer();
        var folders = agent.Resolve<IFolderBackupService>();
        var runtime = agent.Resolve<IRuntimeInfo>();
        try
        {
            Assert.True(await agent.Resolve<IApplicationManagerModule>().InitializeAsync("App Startup"));
            var initialization = agent.Resolve<IInitializationService>();

            var response = await initialization.InitializeAsync(initialization.Context.MessageFactory.CreateServiceRequest(agent, InitializationContext.Operation));

            // The licence stand-in refuses: the task is mapped, its database found, and the creation refused.
            Assert.Contains("Inappropriate license type.", response.Exception?.Message);
            var installations = agent.Resolve<IInstallationService>();
            var active = (await installations.GetActiveInstallationAsync(installations.Context.MessageFactory.CreateServiceRequest(this))).Data;
            Assert.NotEqual(0, active.CloudId);
            Assert.Equal(active.Id, runtime.ActiveInstallation.Id);
            var roots = (await folders.GetRootFoldersAsync(folders.Context.MessageFactory.CreateServiceRequest(this, folders.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Any)))).Data;
            Assert.Equal(folder, Assert.Single(roots).Path);
            var databaseBackup = agent.Resolve<IDatabaseBackupService>();
            Assert.Empty((await databaseBackup.GetDatabaseBackupTasksAsync(databaseBackup.Context.MessageFactory.CreateServiceRequest(this, false))).Data);
        }
        finally
        {
            // Later tests' starts find no appconfig.json, and the shared cloud stand-in neither the folder nor the installation.
            System.IO.File.Delete(configPath);
            await agent.Resolve<FolderAutomatization>().CkeckMonitoredFoldersAsync([]);
            await CloudHost.DeleteInstallationsAsync(agent.Container);
            Directory.Delete(folder, true);
        }
    }
}
