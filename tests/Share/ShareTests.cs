using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Services;
using Sytetor.Backup.Desktop.Share;
using Sytetor.Backup.Desktop.Share.Components;
using Sytetor.Backup.Desktop.Share.Contexts;
using Sytetor.Backup.Desktop.Share.Factories;
using Sytetor.Backup.Desktop.Share.Services;
using Sytetor.Backup.Desktop.Tests.TaskScheduling;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Share;

/// <summary>
/// Address books and shares through the share service, registered as the agent's
/// Startup.RegisterShare registers it, against the cloud stand-in.
/// </summary>
[Collection(AgentHost.Collection)]
public class ShareTests : IAsyncLifetime
{
    private IContainer _container = null!;
    private IShareService _service = null!;

    public static void RegisterShare(ContainerBuilder builder)
    {
        builder.RegisterType<ShareModule>().As<IShareModule>().SingleInstance();
        builder.RegisterType<ShareContext>().As<IShareContext>().SingleInstance();
        builder.RegisterType<ShareEventFactory>().As<IShareEventFactory>().SingleInstance();
        builder.RegisterType<ShareObjectFactory>().As<IShareObjectFactory>().SingleInstance();
        builder.RegisterType<ShareMessageFactory>().As<IShareMessageFactory>().SingleInstance();
        builder.RegisterType<ShareService>().As<IShareService>().SingleInstance();
        builder.RegisterType<AddressBookManager>().As<IAddressBookManager>().SingleInstance();
        builder.RegisterType<ShareManager>().As<IShareManager>().SingleInstance();
    }

    public async Task InitializeAsync()
    {
        var builder = AgentHost.CreateBuilder(new RecordingPublisher());
        CloudHost.RegisterCommunication(builder);
        RegisterShare(builder);
        _container = builder.Build();
        await CloudHost.SignInAsync(_container);
        _service = _container.Resolve<IShareService>();
    }

    public Task DisposeAsync()
    {
        _container.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task AddressBookIsCreated_ListedAndFound()
    {
        var name = $"Accounting {Guid.NewGuid():N}";
        var created = await _service.CreateAddressBookAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            new AddressBookCreateRequestInfo { Name = name, Email = "accounting@example.local" }));

        Assert.True(created.IsSuccessful);
        Assert.Equal(name, created.Data.Name);
        Assert.Contains((await _service.GetAdressBooksAsync()).Data, book => book.Name == name);
        var found = await _service.SearchAdressBooksAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            new AddressBookSearchRequestInfo { Type = [], Search = name }));
        Assert.Contains(found.Data, book => book.Name == name);
    }

    [Fact]
    public async Task FileIsShared_RelationAdded_ListedAndCancelled()
    {
        var created = await _service.CreateShareAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            new SharingRequest { Name = "report.pdf", Type = "private", ItemId = 42, ItemType = "file", RelationType = "user", RelationId = [7] }));

        Assert.True(created.IsSuccessful);
        Assert.NotEqual(0, created.Data.Id);
        Assert.Contains((await _service.GetMySharesAsync()).Data, share => share.Id == created.Data.Id);

        var related = await _service.CreateShareRelationAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            new ShareRelationRequest { ShareId = created.Data.Id, RelationType = "user", RelationId = [8] }));
        Assert.True(related.Data);

        var cancelled = await _service.CancelShareAsync(_service.Context.MessageFactory.CreateServiceRequest(this, created.Data.Id));
        Assert.True(cancelled.Data);
        Assert.DoesNotContain((await _service.GetMySharesAsync()).Data, share => share.Id == created.Data.Id);
    }
}
