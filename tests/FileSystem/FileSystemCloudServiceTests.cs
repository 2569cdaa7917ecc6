/*
 * Exercises the file system cloud service in a signed-in agent container. A shared helper puts one
 * file with a single base version into the cloud through the API clients, seeds the same record
 * into the agent's database and starts version management. Each test then drives the service
 * through requests built by the service context's message factory. The tests cover listing
 * versions and downloading one back to disk, status queries that fetch cloud data, an upload
 * request that only waits, and deleting the cloud file.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// The file system's cloud service in the agent's container (StartupContainer), signed in to the cloud stand-in;
/// the test's one file record is in the agent's database.
/// </summary>
[Collection(CoreCollection.Name)]
public class FileSystemCloudServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates one class instance per test, so each test gets its own container, and Dispose
    /// releases it afterwards.
    /// </summary>
    private readonly StartupContainer _agent = new();

    public void Dispose() => _agent.Dispose();

    /// <summary>
    /// Signs in, puts a file with one version into the cloud as the upload side would, records it in the
    /// agent's database, and starts version management in a running application.
    /// </summary>
    private async Task<(IFileSystemCloudService Service, File File, byte[] Content)> CloudFileAsync()
    {
        await CloudHost.SignInAsync(_agent.Container);
        // 50,000 bytes in a repeating, non-uniform pattern, so a download that shifts, drops or
        // truncates bytes fails the byte-for-byte comparison later.
        var content = Enumerable.Range(0, 50_000).Select(i => (byte)(i * 11 % 241)).ToArray();
        // The path is unique per call and is never written to, so the file exists only as a
        // database record and a cloud copy.
        var file = FileSystemEntryFiltererTests.Entry(Path.Join(Path.GetTempPath(), $"not-written-budget-{Guid.NewGuid():N}.xlsx"), content.Length);
        // The cloud id must be set on the record first, because the version, upload and seed steps
        // that follow all rely on it.
        file.CloudId = (await _agent.Resolve<IFileApiClient>().CreateFileAsync(file)).Id;
        await _agent.Resolve<IFileVersionApiClient>().CreateFileVersionAsync(file,
            new FileVersion { FileId = file.CloudId.Value, Name = file.Name, Length = content.Length, VersionType = "base" });
        // The upload takes two calls: the file API returns an operation id, and the stream API
        // then sends the bytes under that id.
        var operation = (await _agent.Resolve<IFileApiClient>().UploadFileAsync(file)).OperationId;
        await _agent.Resolve<IStreamApiClient>().UploadFileAsync(operation, new MemoryStream(content), true);
        // Seeding happens after CloudId is assigned, so the stored record already points to the
        // cloud file.
        AgentContainer.SeedDatabase(_agent.Container, file);

        // The runtime application status is set to Running before version management starts, in
        // that order.
        _agent.Resolve<IVersionManagementContext>().Runtime.Application.Status = ApplicationStatus.Running;
        await _agent.Resolve<IVersionManagementService>().StartAsync();
        return (_agent.Resolve<IFileSystemCloudService>(), file, content);
    }

    [Fact]
    public async Task FileVersions_AreListedFromTheCloud_AndAVersionIsDownloadedAsTheSameBytes()
    {
        var (service, file, content) = await CloudFileAsync();

        // Versions are requested by the local record id, not the cloud id, so the service has to
        // find the cloud file through the stored record.
        var versions = await service.GetFileVersionsAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new DomainItemSet<long> { Items = [file.Id] }));

        // The helper created only the base version, so exactly one version is expected, and its
        // length must equal the 50,000 uploaded bytes.
        var version = Assert.Single(versions.Data);
        Assert.Equal(content.Length, version.Length);

        // Downloads go to a new temporary directory under the record's file name, and the test
        // removes that directory at the end.
        var destination = Path.Join(Directory.CreateTempSubdirectory("download-").FullName, file.Name);
        var transfer = await service.StartFileTransferAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new FileTransferRequest<FileIdVersionPair> { Items = [new FileIdVersionPair { FileId = file.Id, VersionNumber = version.VersionNumber }], Location = destination, TransferType = FileTransferType.Download }));

        var item = Assert.Single(transfer.Data);
        // The transfer completes in the background: the returned item is polled until its status
        // becomes Successful, and on timeout the assertion shows the item's status and message.
        Assert.True(await AgentContainer.WaitUntilAsync(() => item.Status == FileTransferStatus.Successful), item.Status + " " + item.Message);
        Assert.Equal(content, await System.IO.File.ReadAllBytesAsync(destination));
        var status = await service.GetFileTransferStatusAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new FileTransferQuery { FileIds = [file.Id] }));
        // The status query for this file must include the same transfer item that
        // StartFileTransferAsync returned.
        Assert.Contains(item, status.Data);
        Directory.Delete(Path.GetDirectoryName(destination)!, true);
    }

    [Fact]
    public async Task TransferStatus_WithoutTheLocalRecord_ListsTheCloudVersionsByFileId()
    {
        var (service, file, _) = await CloudFileAsync();
        // Builds a status query for the file's local id, choosing whether the cloud file instance
        // and its cloud versions are included.
        Task<IServiceResponse<IEnumerable<FileTransferItem>>> StatusAsync(bool cloudFile, bool versions) =>
            service.GetFileTransferStatusAsync(service.Context.MessageFactory.CreateServiceRequest(this, new FileTransferQuery
            {
                FileIds = [file.Id],
                TransferItemInformationOptions = new() { IncludeCloudFileInstance = cloudFile, IncludeCloudFileVersions = versions },
            }));

        // The first query includes only the cloud file instance; a delta version of length 7 is
        // then added in the cloud, so the second query, asking only for versions, must see both.
        await StatusAsync(true, false);
        await _agent.Resolve<IFileVersionApiClient>().CreateFileVersionAsync(file,
            new FileVersion { FileId = file.CloudId!.Value, Name = file.Name, Length = 7, VersionType = "delta" });
        var status = await StatusAsync(false, true);

        // A null Data throws the response's own exception, so a failure shows the service's error
        // instead of an assertion about null.
        var item = Assert.Single(status.Data ?? throw status.Exception!);
        // Two versions are expected: the base one from the helper plus the delta one just added.
        Assert.Equal(2, item.CloudFile!.Versions.Count());
    }

    [Fact]
    public async Task UploadTransfer_IsLeftToTheUploadSide_AndDownloadsNothing()
    {
        var (service, file, _) = await CloudFileAsync();

        // No Location is given, since no file is written on the local side for an upload.
        var transfer = await service.StartFileTransferAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new FileTransferRequest<FileIdVersionPair> { Items = [new FileIdVersionPair { FileId = file.Id, VersionNumber = 1 }], TransferType = FileTransferType.Upload }));

        var item = Assert.Single(transfer.Data);
        // The upload item comes back as Waiting and is not processed by this service.
        Assert.Equal((FileTransferType.Upload, FileTransferStatus.Waiting), (item.TransferType, item.Status));
        // The short wait gives a wrongly started download time to write; the record's path must
        // still not exist afterwards.
        await Task.Delay(300);
        Assert.False(System.IO.File.Exists(file.Path));
    }

    [Fact]
    public async Task DeleteFile_MarksTheCloudFileDeleted()
    {
        var (service, file, _) = await CloudFileAsync();

        var deleted = await service.DeleteFileAsync(service.Context.MessageFactory.CreateServiceRequest(this,
            new DeleteRequestData<File> { Item = file }));

        Assert.True(deleted.Data, deleted.Exception?.ToString());
        // The cloud file is read back through the service: a non-null DeletedAt shows it was
        // marked deleted rather than removed.
        Assert.NotNull((await service.GetCloudFileAsync(service.Context.MessageFactory.CreateServiceRequest(this, file))).Data.DeletedAt);
    }
}
