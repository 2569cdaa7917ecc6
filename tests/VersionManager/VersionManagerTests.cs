/*
 * Builds the version manager's parts in an Autofac container and makes versions of a real file in
 * a temporary folder, checking the bytes and SHA-256 of each version. Every service these jobs do
 * not use is registered as a proxy that throws on any call, so an unexpected dependency shows up
 * as a NotSupportedException. BuildContainer also sets StaticContext to the new container, so the
 * tests depend on that process-wide value. Versions are written into the workspace folders, not
 * the temporary one. Each file therefore gets a random id, which Dispose uses to find and delete
 * what that file's versions left behind.
 */
using System.Reflection;
using System.Security.Cryptography;
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Octodiff.Core;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;
using Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;
using Sytetor.Backup.Desktop.VersionManager.Contexts;
using Sytetor.Backup.Desktop.VersionManager.Factories;
using Sytetor.Backup.Desktop.VersionManager.Services;
using Xunit;
using File = System.IO.File;
using FileEntry = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Tests.VersionManager;

/// <summary>
/// Versions of a file as the agent makes them: the version manager's parts joined in a container
/// as the host's RegisterVersionManagement joins them. The cloud clients and the download service
/// (Communication and Synchronization) are not reached by these jobs: they answer nothing.
/// </summary>
public class VersionManagerTests : IDisposable
{
    /// <summary>
    /// Every method called through a proxy of this type throws, naming the interface and method
    /// that was reached.
    /// </summary>
    public class NotReached : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            throw new NotSupportedException($"{targetMethod.DeclaringType?.Name}.{targetMethod.Name} is not reached by this job");
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("versions-").FullName;

    /// <summary>
    /// These ids are used both as the files' ids and as the key for workspace cleanup in Dispose.
    /// </summary>
    private readonly List<long> _fileIds = new();

    /// <summary>
    /// Also removes the version copies, deltas and signatures the files' versions left in the
    /// workspace.
    /// </summary>
    public void Dispose()
    {
        Directory.Delete(_dir, true);
        // Only files whose names contain one of this test's file ids, or that start with
        // "report.", are deleted from the temp, Signatures and Metadata folders. A folder that
        // does not exist is skipped.
        foreach (var folder in new[] { IRuntimeInfo.TempFolderPathS, Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures"), Path.Join(IRuntimeInfo.WorkspacePathS, "Metadata") })
            foreach (var path in Directory.Exists(folder) ? Directory.GetFiles(folder) : [])
                if (_fileIds.Any(id => Path.GetFileName(path).Contains(id.ToString())) || Path.GetFileName(path).StartsWith("report."))
                    File.Delete(path);
    }

    /// <summary>
    /// The workspace and temp folders come from the agent's appsettings.json beside the program.
    /// The signature and temp folders are created as the version management module does at start.
    /// </summary>
    private static void EnsureWorkspace()
    {
        Directory.CreateDirectory(Path.Join(IRuntimeInfo.WorkspacePathS, "Signatures"));
        Directory.CreateDirectory(IRuntimeInfo.TempFolderPathS);
    }

    /// <summary>
    /// ExternallyOwned keeps the container from disposing the proxy when a test disposes it.
    /// </summary>
    private static void RegisterNotReached<T>(ContainerBuilder builder) where T : class =>
        builder.RegisterInstance(DispatchProxy.Create<T, NotReached>()).As<T>().ExternallyOwned();

    private static IContainer BuildContainer(OctoDiffConfig config)
    {
        EnsureWorkspace();
        var builder = new ContainerBuilder();
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        RegisterNotReached<IGlobalConfiguration>(builder);
        RegisterNotReached<IRuntimeInfo>(builder);
        RegisterNotReached<IServiceStore>(builder);
        RegisterNotReached<IDataCollection>(builder);
        RegisterNotReached<IMapper>(builder);
        RegisterNotReached<IPublisher>(builder);
        RegisterNotReached<IDatabaseBackupFileApiClient>(builder);
        RegisterNotReached<IPstFileApiClient>(builder);
        RegisterNotReached<IFileApiClient>(builder);
        RegisterNotReached<IFileDownloadService>(builder);
        RegisterNotReached<IDataEntityRepository<FileEntry, long>>(builder);
        RegisterNotReached<IDataEntityRepository<DatabaseBackupItem, long>>(builder);
        RegisterNotReached<IUsnFileApiClient>(builder);
        RegisterNotReached<IUsnStreamApiClient>(builder);
        RegisterNotReached<IDatabaseBackupApiClient>(builder);
        RegisterNotReached<IFileExceptionHistoryService>(builder);
        RegisterNotReached<IConsumer<SynchronizationEvent>>(builder);

        // As the host's RegisterVersionManagement joins the version manager's parts.
        builder.RegisterType<OctoDiffWrapper>().As<IBinaryDiff>().SingleInstance();
        builder.RegisterType<OctoVersionManager>().As<IVersionManager>().SingleInstance();
        builder.RegisterType<UsnSqlVersionManager>().AsSelf().As<IUsnSqlVersionManager>().SingleInstance();
        builder.RegisterType<TalvoVelupVersionManager>().AsSelf().As<ITalvoVelupVersionManager>().SingleInstance();
        builder.RegisterType<VersionManagementContext>().As<IVersionManagementContext>().SingleInstance();
        builder.RegisterType<StreamFactory>().As<IStreamFactory>().SingleInstance();
        builder.RegisterType<VersionManagementEventFactory>().As<IVersionManagementEventFactory>().SingleInstance();
        builder.RegisterType<VersionManagementMessageFactory>().As<IVersionManagementMessageFactory>().SingleInstance();
        builder.RegisterType<VersionManagementObjectFactory>().As<IVersionManagementObjectFactory>().SingleInstance();
        builder.RegisterType<VersionManagementService>().As<IVersionManagementService>().SingleInstance();
        // The config instance is the one each test passes, so a test can change thresholds such as
        // AlwaysBaseLength.
        builder.RegisterInstance(config).SingleInstance();
        builder.RegisterType<DummyVssHelper>().As<IVSSHelper>().SingleInstance();
        var container = builder.Build();
        // Parts that resolve through StaticContext get this container. The value is process-wide,
        // so the last container built wins.
        StaticContext.AutofacServiceProvider = container;
        return container;
    }

    private static byte[] Content(int seed, int length)
    {
        var bytes = new byte[length];
        // Unlike the USN tests, the whole buffer is random, so it hardly compresses, and two seeds
        // share no runs a diff could match.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private FileEntry WriteFile(byte[] content)
    {
        var path = Path.Join(_dir, "report.docx");
        File.WriteAllBytes(path, content);
        // The id is drawn from 1 to long.MaxValue so that its decimal text in workspace file names
        // is unlikely to collide with another run's.
        _fileIds.Add(Random.Shared.NextInt64(1, long.MaxValue));
        return new FileEntry
        {
            Id = _fileIds[^1],
            Name = "report.docx",
            Path = path,
            Extension = ".docx",
            ManagedType = ManagedFileSystemEntryType.MonitoredChild,
        };
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// The upload of a version keeps its signature as the file's current one.
    /// </summary>
    private static void MarkUploaded(FileEntry file, VersionInfo version)
    {
        file.SynchedAt = DateTime.Now;
        // The next CreateVersionAsync on this file is expected to diff against this signature,
        // named by the signature file's name without its extension.
        file.SignatureId = Path.GetFileNameWithoutExtension(version.SignaturePath);
    }

    [Fact]
    public async Task ChangedFile_GetsADeltaVersion_ThatRebuildsItExactly()
    {
        using var container = BuildContainer(new OctoDiffConfig());
        var manager = container.Resolve<IVersionManager>();
        var original = Content(1, 300_000);
        var file = WriteFile(original);

        // The first version of a file is a Base version whose file holds the same bytes and hash
        // as the source.
        var baseVersion = await manager.CreateVersionAsync(file);

        Assert.Equal(VersionType.Base, baseVersion.VersionType);
        Assert.Equal(original, File.ReadAllBytes(baseVersion.VersionPath));
        Assert.Equal(Sha256(original), baseVersion.VersionHash);
        Assert.True(File.Exists(baseVersion.SignaturePath));
        var basePath = Path.Join(_dir, "base.copy");
        // A copy of the base version is kept in the test folder as the basis for rebuilding the
        // delta at the end.
        File.Copy(baseVersion.VersionPath, basePath);
        MarkUploaded(file, baseVersion);

        var changed = (byte[])original.Clone();
        // 5,000 of 300,000 bytes are replaced at offset 120,000. The delta must stay under 30,000
        // bytes (changed.Length / 10), while RealLength and the hash describe the full changed
        // file.
        Array.Copy(Content(2, 5_000), 0, changed, 120_000, 5_000);
        File.WriteAllBytes(file.Path, changed);
        var delta = await manager.CreateVersionAsync(file);

        Assert.Equal(VersionType.Delta, delta.VersionType);
        Assert.True(delta.VersionLength < changed.Length / 10);
        Assert.Equal(changed.Length, delta.RealLength);
        Assert.Equal(Sha256(changed), delta.VersionHash);
        var rebuilt = Path.Join(_dir, "rebuilt");
        await manager.CreateFileFromDeltaAsync(basePath, delta.VersionPath, rebuilt);
        Assert.Equal(changed, File.ReadAllBytes(rebuilt));
    }

    [Fact]
    public async Task VersionService_MakesTheVersionOfANewFile()
    {
        using var container = BuildContainer(new OctoDiffConfig());
        var service = container.Resolve<IVersionManagementService>();
        var content = Content(13, 70_000);
        var file = WriteFile(content);

        // The request is built by the service's own message factory with this test as the sender.
        // The service writes the new hash onto the file entry itself.
        var response = await service.CreateVersionAsync(service.Context.MessageFactory.CreateServiceRequest(this, file));

        Assert.Null(response.Exception);
        Assert.Equal(VersionType.Base, response.Data.VersionType);
        Assert.Equal(content, File.ReadAllBytes(response.Data.VersionPath));
        Assert.Equal(Sha256(content), file.CurrentHash);
    }

    [Fact]
    public async Task DeltaLargerThanTheRebaseThreshold_BecomesANewBaseVersion()
    {
        // With AlwaysBaseLength at 1000 and the content replaced by unrelated random bytes, the
        // next version is expected to be a full Base copy rather than a Delta.
        using var container = BuildContainer(new OctoDiffConfig { AlwaysBaseLength = 1000 });
        var manager = container.Resolve<IVersionManager>();
        var file = WriteFile(Content(3, 100_000));
        MarkUploaded(file, await manager.CreateVersionAsync(file));

        var replaced = Content(4, 100_000);
        File.WriteAllBytes(file.Path, replaced);
        var version = await manager.CreateVersionAsync(file);

        Assert.Equal(VersionType.Base, version.VersionType);
        Assert.Equal(replaced, File.ReadAllBytes(version.VersionPath));
        Assert.Equal(Sha256(replaced), version.VersionHash);
    }

    [Fact]
    public async Task UsnFileVersion_IsAFullBackupThroughTheEngine_WithItsMetadata()
    {
        using var container = BuildContainer(new OctoDiffConfig());
        var manager = container.Resolve<ITalvoVelupVersionManager>();
        var content = Content(5, 200_000);
        var file = WriteFile(content);

        // This manager returns the source path itself as VersionPath, at version number 0, with an
        // open VersionStream for the upload and a signature file beside it.
        var version = await manager.CreateVersionAsync(file);

        Assert.Equal(VersionType.Base, version.VersionType);
        Assert.Equal(file.Path, version.VersionPath);
        Assert.Equal(0, version.VersionNumber);
        Assert.Equal(content.Length, version.RealLength);
        Assert.True(File.Exists(version.SignaturePath));
        Assert.NotNull(version.VersionStream);
    }

    [Theory]
    [InlineData("changed")]
    [InlineData("appended")]
    [InlineData("truncated")]
    public async Task Delta_AppliedToItsBasis_GivesTheNewContent(string change)
    {
        using var container = BuildContainer(new OctoDiffConfig());
        var diff = container.Resolve<IBinaryDiff>();
        var basis = Content(6, 50_000);
        // The changed case keeps the length at 50,000 bytes with 777 bytes replaced at offset
        // 10,000. The appended case gives 53,000 bytes and the truncated case 31,111. Each delta
        // must be under half the new length, for example 25,000 bytes for the changed case.
        var next = change switch
        {
            "changed" => basis.Take(10_000).Concat(Content(7, 777)).Concat(basis.Skip(10_777)).ToArray(),
            "appended" => basis.Concat(Content(8, 3_000)).ToArray(),
            _ => basis.Take(31_111).ToArray(),
        };

        var delta = await Delta(diff, basis, next);
        var output = new MemoryStream();
        await diff.CreateFileFromDiffAsync(new MemoryStream(basis), new MemoryStream(delta), output);

        Assert.Equal(next, output.ToArray());
        Assert.True(delta.Length < next.Length / 2);
    }

    [Fact]
    public async Task CorruptDelta_OrAnotherBasis_IsRefused()
    {
        using var container = BuildContainer(new OctoDiffConfig());
        var diff = container.Resolve<IBinaryDiff>();
        var basis = Content(9, 20_000);
        var delta = await Delta(diff, basis, basis.Concat(Content(10, 100)).ToArray());

        // Dropping the delta's last 5 bytes, or passing 500 random bytes as a delta, is a corrupt
        // format. A valid delta applied to a different basis of the same size throws
        // InvalidOperationException instead.
        await Assert.ThrowsAsync<CorruptFileFormatException>(() =>
            diff.CreateFileFromDiffAsync(new MemoryStream(basis), new MemoryStream(delta[..^5]), new MemoryStream()));
        await Assert.ThrowsAsync<CorruptFileFormatException>(() =>
            diff.CreateFileFromDiffAsync(new MemoryStream(basis), new MemoryStream(Content(11, 500)), new MemoryStream()));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            diff.CreateFileFromDiffAsync(new MemoryStream(Content(12, 20_000)), new MemoryStream(delta), new MemoryStream()));
    }

    private static async Task<byte[]> Delta(IBinaryDiff diff, byte[] basis, byte[] next)
    {
        var signature = new MemoryStream();
        await diff.CreateSignatureAsync(new MemoryStream(basis), signature);
        // The signature stream is left at its end after being written, so it is rewound before
        // CreateDiffAsync reads it.
        signature.Position = 0;
        var delta = new MemoryStream();
        // Only the entry's Name is set, so the diff needs nothing else of the file entry.
        await diff.CreateDiffAsync(new FileEntry { Name = "file" }, VersionType.Delta, new MemoryStream(next), signature, delta);
        return delta.ToArray();
    }
}
