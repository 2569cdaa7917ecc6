using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
using Sytetor.Backup.Desktop.Tests.DataAccess;
using Sytetor.Backup.Desktop.Tests.FileSystem;
using Sytetor.Backup.Desktop.Tests.FolderBackup;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.RWDetection;

/// <summary>
/// Ransomware detection fed by the folder backup's handling of a watched folder's changes, as the
/// agent joins both, with the cloud stand-in's ransomware extensions.
/// </summary>
[Collection(CoreCollection.Name)]
public class RWDetectionFolderBackupTests : FolderBackupAgent
{
    [Fact]
    public async Task AFileOfAListedExtension_CreatedInAWatchedFolder_IsDetected()
    {
        // A suspicious extension reported to the cloud is listed there as a ransomware extension.
        await Agent.Resolve<IRansomWareApiClient>().ReportSuspiciousExtensionAsync(new SuspiciousExtensionInfo { Name = ".zepto" });
        Assert.True(await Agent.Resolve<IRWDetectionModule>().StartAsync(this));
        await AddAsync(Root);
        await CloudFilesAsync(_ => true);

        Write("invoice.pdf.zepto", 9);

        var service = Agent.Resolve<IRWDetectionService>();
        Assert.True(await AgentContainer.WaitUntilAsync(() => service.GetStatus().Data.Detected, 15_000));
        Assert.Equal(".zepto", service.GetStatus().Data.Extension);
    }
}
