/*
 * Drives the ransomware-detection module in the agent's container by publishing feed events on the
 * RWFeed topic. A private class answers for the cloud, holding its safe and known extension lists
 * and recording reports and suppressions. A delete followed by creation of the same path plus an
 * extension counts as a rename to that extension. Four such renames to one extension raise a
 * detection that is reported, notified and cleared by suppressing it, while three are not enough.
 * A cloud-known extension is flagged at once in any case, and cloud-safe extensions are ignored or
 * clear an earlier alert.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.RWDetection;
using Sytetor.Backup.Desktop.RWDetection.Components;
using Sytetor.Backup.Desktop.RWDetection.Context;
using Sytetor.Backup.Desktop.RWDetection.Factories;
using Sytetor.Backup.Desktop.RWDetection.Services;
using Sytetor.Backup.Desktop.Tests.FileSystem;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.RWDetection;

[Collection(CoreCollection.Name)]
public class RWDetectionTests : IAsyncLifetime
{
    /// <summary>
    /// Registered into the container as the ransomware API client. Tests change its lists to change
    /// what the module receives from the cloud.
    /// </summary>
    private readonly CloudExtensions _cloud = new();
    private StartupContainer _agent = null!;
    private IContainer _container = null!;
    private IPublisher _publisher = null!;
    private IRWDetectionService _service = null!;

    public async Task InitializeAsync()
    {
        // These lists are filled before the module starts. Later edits are picked up when the
        // service asks again, as UpdateNotificationsAsync does below.
        _cloud.Safe.Add(".docx");
        _cloud.Detected.Add(".wncry");

        // The agent's container; the cloud's extension lists come from the test's ransomware client.
        _agent = new StartupContainer(builder => builder.RegisterInstance(_cloud).As<IRansomWareApiClient>());
        _container = _agent.Container;

        _publisher = _container.Resolve<IPublisher>();
        _service = _container.Resolve<IRWDetectionService>();
        // The start call must succeed before any feed event is published.
        Assert.True(await _container.Resolve<IRWDetectionModule>().StartAsync(this));
    }

    public Task DisposeAsync()
    {
        // Disposing the agent ends the container and the module with it.
        _agent.Dispose();
        return Task.CompletedTask;
    }

    private async Task FeedAsync(string path, bool isDeleted)
        => await _publisher.PublishAsync(new RWFeedEvent { Path = path, IsDeleted = isDeleted }, RWDetectionTopic.RWFeed.ToString());

    /// <summary>
    /// Each iteration imitates one file being encrypted. For example, with ".locked", report0.txt
    /// is deleted and report0.txt.locked is created.
    /// </summary>
    private async Task EncryptAsync(int count, string extension)
    {
        for (var i = 0; i < count; i++)
        {
            await FeedAsync($"/data/report{i}.txt", true);
            await FeedAsync($"/data/report{i}.txt{extension}", false);
        }
    }

    [Fact]
    public async Task ChangedFilesRenamedToOneNewExtension_AreFlaggedReportedAndShownUntilSuppressed()
    {
        await EncryptAsync(4, ".locked");

        // WaitUntilAsync polls the condition until it holds or its default timeout passes.
        Assert.True(await AgentContainer.WaitUntilAsync(() => _service.GetStatus().Data.Detected));
        var status = _service.GetStatus().Data;
        Assert.Equal(".locked", status.Extension);
        Assert.NotNull(status.DetectionTime);
        // The report reaches the cloud class asynchronously, so it is polled separately from the
        // local flag.
        Assert.True(await AgentContainer.WaitUntilAsync(() => _cloud.Reported.Contains(".locked")));
        Assert.Contains(_container.Resolve<IRuntimeInfo>().Notifications, notification => notification.Content!.Contains(".locked"));

        // Suppressing clears both the detection flag and the recorded extension.
        Assert.True(_service.SuppressAlert().Data);

        Assert.False(_service.GetStatus().Data.Detected);
        Assert.Null(_service.GetStatus().Data.Extension);
    }

    [Fact]
    public async Task ThreeRenames_AreNotEnough()
    {
        await EncryptAsync(3, ".locked");
        // A plain creation with no matching delete is fed after the three renames. The false
        // result means there was no detection within one second.
        await FeedAsync("/data/other.txt", false);

        Assert.False(await AgentContainer.WaitUntilAsync(() => _service.GetStatus().Data.Detected, 1000));
    }

    [Fact]
    public async Task AKnownRansomwareExtension_IsFlaggedOnItsFirstChange()
    {
        // The upper-case ".WNCRY" matches the lower-case known entry, and the status reports the
        // lower-case form.
        await FeedAsync("/data/photo.jpg.WNCRY", false);

        Assert.True(await AgentContainer.WaitUntilAsync(() => _service.GetStatus().Data.Detected));
        Assert.Equal(".wncry", _service.GetStatus().Data.Extension);
    }

    [Fact]
    public async Task RenamesToASafeExtension_AreNeverCounted()
    {
        // Six renames to .docx, more than the four that trigger at the first test, still give no
        // detection because .docx is on the safe list.
        await EncryptAsync(6, ".docx");

        Assert.False(await AgentContainer.WaitUntilAsync(() => _service.GetStatus().Data.Detected, 1000));
    }

    [Fact]
    public async Task AnExtensionTheCloudMarksSafe_ClearsItsAlertAndIsSuppressedAtTheCloud()
    {
        await EncryptAsync(4, ".locked");
        // The test waits for the report so the alert exists before the extension turns safe.
        Assert.True(await AgentContainer.WaitUntilAsync(() => _cloud.Reported.Contains(".locked")));

        _cloud.Safe.Add(".locked");
        // The argument is null. The call re-reads the cloud lists, drops the alert and records a
        // suppression at the cloud.
        Assert.True((await _service.UpdateNotificationsAsync(null!)).Data);

        Assert.False(_service.GetStatus().Data.Detected);
        Assert.Contains(".locked", _cloud.Suppressed);
        Assert.DoesNotContain(_container.Resolve<IRuntimeInfo>().Notifications, notification => notification.Content!.Contains(".locked"));
    }

    [Fact]
    public async Task ARepeatedDetection_IsListedOnce_AndClearedWhenTheCloudMarksItSafe()
    {
        await EncryptAsync(5, ".locked");
        // Five renames produce two reports for the same extension. The short delay lets the
        // remaining processing finish before the extension is marked safe.
        Assert.True(await AgentContainer.WaitUntilAsync(() => _cloud.Reported.Count(extension => extension == ".locked") == 2));
        await Task.Delay(200);

        _cloud.Safe.Add(".locked");
        Assert.True((await _service.UpdateNotificationsAsync(null!)).Data);

        // No notification for the extension may remain, so the repeated detection must not leave a
        // second entry behind.
        Assert.DoesNotContain(_container.Resolve<IRuntimeInfo>().Notifications, notification => notification.Content!.Contains(".locked"));
    }

    /// <summary>
    /// The cloud's side of ransomware detection: its safe and known-bad extension lists, and the
    /// reports and suppressions it received.
    /// </summary>
    private sealed class CloudExtensions : ComponentBase, IRansomWareApiClient
    {
        /// <summary>
        /// Safe and Detected are what the module reads through the two Get methods. Reported and
        /// Suppressed record the module's calls.
        /// </summary>
        public readonly List<string> Safe = new();
        public readonly List<string> Detected = new();
        public readonly List<string> Reported = new();
        public readonly List<string> Suppressed = new();

        public ICommunicationContext Context => null!;
        public Microsoft.Extensions.Logging.ILogger? Logger => null;

        public Task<IEnumerable<RecognizedExtensionInfo>> GetSafeExtensionsAsync()
            => Task.FromResult(Safe.Select(name => new RecognizedExtensionInfo { Name = name }).ToList().AsEnumerable());

        public Task<IEnumerable<RecognizedExtensionInfo>> GetDetectedExtensionsAsync()
            => Task.FromResult(Detected.Select(name => new RecognizedExtensionInfo { Name = name }).ToList().AsEnumerable());

        /// <summary>
        /// Suspicious-extension reports succeed without being recorded.
        /// </summary>
        public Task<bool> ReportSuspiciousExtensionAsync(SuspiciousExtensionInfo extension) => Task.FromResult(true);

        public Task<bool> ReportDetectionAsync(NotificationInfo notification)
        {
            // The add is guarded with a lock against reports arriving at the same time.
            lock (Reported) Reported.Add(notification.Extension);
            return Task.FromResult(true);
        }

        public Task<bool> SuppressDetectionAsync(NotificationInfo notification)
        {
            Suppressed.Add(notification.Extension);
            return Task.FromResult(true);
        }
    }
}
