using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.TokenManager;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.Communication;

/// <summary>The API clients of the agent's container (a new workspace database) against the cloud stand-in.</summary>
[Collection("cloud")]
public class CloudApiClientTests(CloudStandIn cloud) : IAsyncLifetime
{
    private StartupContainer _container = null!;

    public async Task InitializeAsync()
    {
        // Each test starts from its own container, disposed again in DisposeAsync.
        _container = await DataAccess.DataAccessServiceTests.StartAsync(newDatabase: false);
        // A failed call is retried as the agent does, only sooner.
        _container.Resolve<ApiRequestOptions>().RetryDelay = TimeSpan.FromMilliseconds(100);
    }

    public Task DisposeAsync()
    {
        _container.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asserts only that the call went through. A wrong password still comes back successful, with
    /// the refusal carried in the result code.
    /// </summary>
    private async Task<LoginResult> SignInAsync(string password)
    {
        var context = _container.Resolve<ICommunicationContext>();
        var request = context.MessageFactory.CreateServiceRequest(this,
            context.ObjectFactory.CreateLoginInfo(CloudStandIn.User, password));
        var response = await _container.Resolve<ICommunicationService>().LoginToCloudServiceAsync(request);
        Assert.True(response.IsSuccessful, response.Exception?.ToString());
        return response.Data;
    }

    [Fact]
    public async Task SignIn_TheStandInUserGetsAToken_AnotherPasswordIsRefused()
    {
        var refused = await SignInAsync("wrong");
        Assert.Equal(AuthenticationResult.EmailOrPasswordIsInCorrect, refused.ResultCode);
        // A refused sign-in must leave no token in the runtime state.
        Assert.Null(_container.Resolve<ICommunicationContext>().Runtime.CloudServiceToken);

        var accepted = await SignInAsync(CloudStandIn.Password);
        Assert.Equal(AuthenticationResult.Success, accepted.ResultCode);
        Assert.False(string.IsNullOrEmpty(_container.Resolve<ICommunicationContext>().Runtime.CloudServiceToken));
    }

    [Fact]
    public async Task FolderRecord_IsCreatedListedAndDeleted()
    {
        await SignInAsync(CloudStandIn.Password);
        var folders = _container.Resolve<IFolderApiClient>();

        var created = await folders.CreateFolderAsync(new Folder { Name = "Documents", Path = "/home/agent/Documents" });
        Assert.Contains(await folders.GetFoldersAsync(), folder => folder.Name == "Documents");

        // The record to delete is picked by the id argument; the Folder passed with it is empty.
        Assert.True(await folders.DeleteFolderAsync(new Folder(), created.Id));
        Assert.DoesNotContain(await folders.GetFoldersAsync(), folder => folder.Name == "Documents");
    }

    [Fact]
    public async Task FolderDownload_FetchesTheFolderByItsCloudId()
    {
        await SignInAsync(CloudStandIn.Password);
        var folders = _container.Resolve<IFolderApiClient>();
        var created = await folders.CreateFolderAsync(new Folder { Name = "Pictures" });
        // The content is compressed here with a no-op progress callback. The cast relies on the
        // compressor returning a MemoryStream.
        var compressed = ((MemoryStream)await _container.Resolve<IStreamCompressor>().CompressAsync(new MemoryStream([1, 2, 3]), _ => { })).ToArray();
        using var http = new HttpClient { DefaultRequestHeaders = { Authorization = new("Bearer", _container.Resolve<ICommunicationContext>().Runtime.CloudServiceToken) } };
        (await http.PutAsync($"http://127.0.0.1:{cloud.Port}/product/v1/folders/{created.Id}", new ByteArrayContent(compressed) { Headers = { ContentType = new("application/octet-stream") } })).EnsureSuccessStatusCode();
        var destination = Path.GetTempFileName();

        // Id and CloudId differ by 1000, so a download that used the local Id instead of CloudId
        // would miss the uploaded bytes.
        Assert.True(await folders.DownloadFolderAsync(new Folder { Id = created.Id + 1000, CloudId = created.Id }, destination));
        // The upload was compressed and the original three bytes are expected, so the download
        // must also decompress.
        Assert.Equal([1, 2, 3], await System.IO.File.ReadAllBytesAsync(destination));
    }

    /// <summary>A file record with one version, and the operation its content is uploaded under.</summary>
    private async Task<(File File, string Operation)> NewVersionAsync(int length)
    {
        // The length doubles as the local id, which keeps the records of different content sizes
        // apart.
        var file = new File { Id = length, Name = $"data-{length}.bin", Length = length };
        // Later calls refer to the file by the cloud record's id, so it is stored back on the
        // file.
        file.CloudId = (await _container.Resolve<IFileApiClient>().CreateFileAsync(file)).Id;
        await _container.Resolve<IFileVersionApiClient>().CreateFileVersionAsync(file,
            new FileVersion { FileId = file.CloudId.Value, Name = file.Name, Length = length, VersionType = "base" });
        // The file upload call does not send content; it returns the operation id under which the
        // stream client sends the bytes.
        return (file, (await _container.Resolve<IFileApiClient>().UploadFileAsync(file)).OperationId);
    }

    private async Task<byte[]> DownloadAsync(File file)
    {
        var download = await _container.Resolve<IFileApiClient>().DownloadFileAsync(file);
        var destination = Path.GetTempFileName();
        // The version is fetched through the base operation that the file download returns.
        Assert.True(await _container.Resolve<IStreamApiClient>().DownloadVersionAsync(download.BaseOperation, destination));
        // The temporary file is deleted even when reading fails.
        try { return await System.IO.File.ReadAllBytesAsync(destination); }
        finally { System.IO.File.Delete(destination); }
    }

    [Fact]
    public async Task FileContent_UploadedInOnePart_IsDownloadedAsTheSameBytes()
    {
        await SignInAsync(CloudStandIn.Password);
        // 70,000 bytes in a repeating pattern, e.g. i = 36 gives 252 mod 251 = 1, so the bytes are
        // not all alike.
        var content = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7 % 251)).ToArray();
        var (file, operation) = await NewVersionAsync(content.Length);

        Assert.NotNull(await _container.Resolve<IStreamApiClient>().UploadFileAsync(operation, new MemoryStream(content), true));

        Assert.Equal(content, await DownloadAsync(file));
    }

    [Fact]
    public async Task FileContent_UploadedInParts_IsDownloadedAsTheSameBytes()
    {
        await SignInAsync(CloudStandIn.Password);
        var stream = _container.Resolve<IStreamApiClient>();
        // 300,000 bytes, sent in several parts.
        var content = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 13 % 253)).ToArray();
        var (file, operation) = await NewVersionAsync(content.Length);
        // the content goes up compressed, as one upload would send it, cut into parts
        var compressed = ((MemoryStream)await _container.Resolve<IStreamCompressor>().CompressAsync(new MemoryStream(content), _ => { })).ToArray();

        var uploadId = await stream.InitMultiPartUploadAsync(operation);
        // A chunk size of a third plus one gives at most three parts, e.g. 100 bytes gives chunks
        // of 34, 34 and 32; part numbers start at 1.
        foreach (var (part, number) in compressed.Chunk(compressed.Length / 3 + 1).Select((part, i) => (part, i + 1)))
            Assert.NotNull(await stream.UploadPartAsync(new UploadPartInfo { OperationId = operation, UploadId = uploadId, PartNumber = number, PartContent = new MemoryStream(part) }));
        // Finalising joins the parts under the upload id, so the download must give back the
        // original bytes.
        Assert.True(await stream.FinalizeUploadAsync(new FinalizeUploadInfo { OperationId = operation, UploadId = uploadId }));

        Assert.Equal(content, await DownloadAsync(file));
    }

    [Fact]
    public async Task Licence_IsRefused_AndTheClientReturnsNoLicence()
    {
        await SignInAsync(CloudStandIn.Password);

        Assert.Null(await _container.Resolve<ILicenseApiClient>().GetServiceLicenseAsync());
    }

    [Fact]
    public async Task ExpiredToken_IsRenewedThroughTheRefreshToken()
    {
        // The 1500 ms wait below outlasts this token lifetime, so the signed-in token expires
        // during the test.
        cloud.Start(tokenTtl: 1);
        try
        {
            await SignInAsync(CloudStandIn.Password);
            var first = _container.Resolve<ICommunicationContext>().Runtime.CloudServiceToken;
            await Task.Delay(1500);
            // The stream client does not renew the token itself: an expired token surfaces as an
            // Unauthorized failure.
            var expired = await Assert.ThrowsAsync<ActivityException>(() => _container.Resolve<IStreamApiClient>().InitMultiPartUploadAsync("any"));
            Assert.Equal(ActivityExceptionType.Unauthorized, expired.Type);

            // Renewal goes through the refresh token that the sign-in stored.
            Assert.True(await _container.Resolve<ITokenManager>().EnsureTokenAsync());

            Assert.NotEqual(first, _container.Resolve<ICommunicationContext>().Runtime.CloudServiceToken);
            // A non-zero id shows that calls work again with the new token.
            Assert.NotEqual(0, (await _container.Resolve<IFolderApiClient>().CreateFolderAsync(new Folder { Name = "Music" })).Id);
        }
        finally { cloud.Start(); }
    }

    [Fact]
    public async Task RenewedToken_IsSavedWithTheNewRefreshToken()
    {
        cloud.Start(tokenTtl: 1);
        try
        {
            await SignInAsync(CloudStandIn.Password);
            await Task.Delay(1500);
            Assert.True(await _container.Resolve<ITokenManager>().EnsureTokenAsync());

            var configurationService = _container.Resolve<IConfigurationService>();
            var saved = await configurationService.GetConfigurationAsync<TokenConfiguration>(
                configurationService.Context.MessageFactory.CreateServiceRequest(this));
            // The renewed refresh token must be written to the stored token configuration as well
            // as held in the runtime state.
            Assert.Equal(_container.Resolve<ICommunicationContext>().Runtime.CloudServiceRefreshToken, saved.Data.RefreshTokenString);
        }
        finally { cloud.Start(); }
    }

    [Fact]
    public async Task Calls_WithoutSignIn_AreRefused()
    {
        // Without a token the stream client throws Unauthorized, while the folder client answers
        // with an empty list.
        var refused = await Assert.ThrowsAsync<ActivityException>(() => _container.Resolve<IStreamApiClient>().InitMultiPartUploadAsync("any"));
        Assert.Equal(ActivityExceptionType.Unauthorized, refused.Type);
        Assert.Empty(await _container.Resolve<IFolderApiClient>().GetFoldersAsync()); // the refusal answers no folders
    }

    [Fact]
    public async Task StreamUpload_ForAnUnknownOperation_Fails()
    {
        await SignInAsync(CloudStandIn.Password);

        await Assert.ThrowsAsync<ActivityException>(() => _container.Resolve<IStreamApiClient>().UploadFileAsync("no-such-operation", new MemoryStream([1, 2, 3]), true));
    }

    [Fact]
    public async Task VersionDownload_ThatTheCloudRefuses_FailsAndWritesNothing()
    {
        await SignInAsync(CloudStandIn.Password);
        var destination = Path.GetTempFileName();
        try
        {
            // GetTempFileName creates an empty file, which must still be empty after the refused
            // download.
            await Assert.ThrowsAsync<ActivityException>(() => _container.Resolve<IStreamApiClient>().DownloadVersionAsync("no-such-operation", destination));
            Assert.Empty(await System.IO.File.ReadAllBytesAsync(destination));
        }
        finally { System.IO.File.Delete(destination); }
    }

    [Fact]
    public async Task SignIn_WithTheServerUnreachable_FailsWithoutAToken()
    {
        cloud.Stop();
        try
        {
            var context = _container.Resolve<ICommunicationContext>();
            var response = await _container.Resolve<ICommunicationService>().LoginToCloudServiceAsync(
                context.MessageFactory.CreateServiceRequest(this, context.ObjectFactory.CreateLoginInfo(CloudStandIn.User, CloudStandIn.Password)));

            Assert.False(response.IsSuccessful);
            // A failed sign-in must not leave a token behind.
            Assert.Null(context.Runtime.CloudServiceToken);
        }
        finally { cloud.Start(); }
    }
}
