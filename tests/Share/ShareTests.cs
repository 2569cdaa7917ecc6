/*
 * Runs the share service from a fresh agent container after signing in to the cloud. Address books
 * are created, listed and searched, and an empty name yields no data. A file is shared, gets a
 * second relation, is listed with its path and link and is then cancelled. Sharing the same item
 * again with the same relation is refused, while a new relation is accepted.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Services;
using Sytetor.Backup.Desktop.Tests.TaskScheduling;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.Share;

/// <summary>
/// Address books and shares through the share service of the agent's container, against the cloud stand-in.
/// </summary>
[Collection(AgentHost.Collection)]
public class ShareTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own container, which DisposeAsync disposes.
    /// </summary>
    private readonly StartupContainer _agent = new();
    private IShareService _service = null!;

    public async Task InitializeAsync()
    {
        // A refused call is retried as the agent does, only sooner.
        _agent.Resolve<ApiRequestOptions>().RetryDelay = TimeSpan.FromMilliseconds(100);
        // Signing in stores the access token in the runtime, so it must happen before the service
        // is used.
        await CloudHost.SignInAsync(_agent.Container);
        _service = _agent.Resolve<IShareService>();
    }

    public Task DisposeAsync()
    {
        _agent.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shares one private file with a single user relation. The item id and relation id vary per
    /// call.
    /// </summary>
    private Task<IServiceResponse<Sharing>> ShareAsync(long itemId, long relationId) =>
        _service.CreateShareAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            new SharingRequest { Name = "report.pdf", Type = "private", ItemId = itemId, ItemType = "file", RelationType = "user", RelationId = [relationId] }));

    [Fact]
    public async Task AddressBookIsCreated_ListedAndFound()
    {
        // A GUID suffix keeps the name unique on the cloud account that tests share.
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
    public async Task AddressBookWithAnEmptyName_IsNotCreated()
    {
        var email = $"{Guid.NewGuid():N}@example.local";

        var created = await _service.CreateAddressBookAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            new AddressBookCreateRequestInfo { Name = "", Email = email }));

        // The cloud refuses it; the service answers no address book, which the agent's API refuses.
        Assert.Null(created.Data);
        // The unique email shows that no book from this attempt appears in the listing.
        Assert.DoesNotContain((await _service.GetAdressBooksAsync()).Data, book => book.Email == email);
    }

    [Fact]
    public async Task FileIsShared_RelationAdded_ListedAndCancelled()
    {
        // A unique path lets the listing check match only this test's share.
        var file = new File { Name = "report.pdf", Path = $"/data/{Guid.NewGuid():N}/report.pdf" };
        // The file record is created at the cloud first, and its id becomes the shared item with
        // relation 7.
        var created = await ShareAsync((await _agent.Resolve<IFileApiClient>().CreateFileAsync(file)).Id, 7);

        Assert.True(created.IsSuccessful);
        Assert.NotEqual(0, created.Data.Id);
        // Listed with the link the user sends and the shared file's path.
        Assert.Contains((await _service.GetMySharesAsync()).Data, share => share.Id == created.Data.Id && share.Link != "" && share.Path == file.Path);

        var related = await _service.CreateShareRelationAsync(_service.Context.MessageFactory.CreateServiceRequest(this,
            new ShareRelationRequest { ShareId = created.Data.Id, RelationType = "user", RelationId = [8] }));
        Assert.True(related.Data);
        // Reading the share back gives its relations in order, the original 7 and then the added
        // 8.
        Assert.Equal(new long[] { 7, 8 }, (await _agent.Resolve<IShareApiClient>().GetShareAsync(created.Data.Id)).Relations.Select(relation => relation.RelationId));

        var cancelled = await _service.CancelShareAsync(_service.Context.MessageFactory.CreateServiceRequest(this, created.Data.Id));
        Assert.True(cancelled.Data);
        // After cancelling, the share no longer appears in the user's share list.
        Assert.DoesNotContain((await _service.GetMySharesAsync()).Data, share => share.Id == created.Data.Id);
    }

    [Fact]
    public async Task SharingAnItemAgainWithTheSameRelation_IsRefused()
    {
        // A random id keeps this item apart from shares made earlier on the shared account. The
        // item is not created as a file first.
        var itemId = Random.Shared.NextInt64(1, long.MaxValue);
        await ShareAsync(itemId, 7);

        var again = await ShareAsync(itemId, 7);

        Assert.Null(again.Data);
        // The refusal comes back as the response's exception message, with no data.
        Assert.Equal("This item has been shared with this relation before in this type!", again.Exception.Message);
        // The same item with relation 9 is accepted, so the refusal applies to the pair of item
        // and relation.
        Assert.True((await ShareAsync(itemId, 9)).IsSuccessful);
    }
}
