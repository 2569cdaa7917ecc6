using System.Reflection;
using AutoMapper;
using Sytetor.Backup.Desktop.APIService.Models.Archive;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Tests.TaskScheduling;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Archive;

/// <summary>
/// Archive listing and status through the archive service of the agent's container, against the cloud stand-in.
/// </summary>
[Collection(AgentHost.Collection)]
public class ArchiveTests : IAsyncLifetime
{
    /// <summary>
    /// A service of another part that a test never calls: every call is refused.
    /// </summary>
    public class NotUsed : DispatchProxy
    {
        /// <summary>
        /// Any method called through such a proxy throws NotSupportedException carrying the
        /// method's name, so a stray call fails at once.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => throw new NotSupportedException(targetMethod.Name);
    }

    private StartupContainer _agent = null!;
    private IArchiveService _service = null!;

    public async Task InitializeAsync()
    {
        _agent = await DataAccess.DataAccessServiceTests.StartAsync();
        await CloudHost.SignInAsync(_agent.Container);
        _service = _agent.Resolve<IArchiveService>();
    }

    public Task DisposeAsync()
    {
        _agent.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ArchivesAreListed_AndAnArchiveReportsItsLocalProgress()
    {
        var archive = await _agent.Resolve<IArchiveApiClient>().CreateArchiveAsync();
        var progress = _agent.Resolve<IDataEntityRepository<TempArchive, long>>();
        // These two local rows are what the status counts: one uploaded and one not.
        await progress.CreateAsync(new TempArchive { IsUploaded = true });
        await progress.CreateAsync(new TempArchive { IsUploaded = false });

        var all = await _service.GetAllArchiveAsync();
        var status = await _service.GetArchiveAsync(_service.Context.MessageFactory.CreateServiceRequest(this, archive.Id));

        Assert.Contains(all.Data, listed => listed.Id == archive.Id);
        Assert.Equal(archive.Id, status.Data.Id);
        // As the status route answers it.
        var answer = _agent.Resolve<IMapper>().Map<ArchiveStatusResponse>(status.Data);
        // Worked from the two rows: the total is 2, and the current count is 1, the single row
        // with IsUploaded true.
        Assert.Equal((2, 1), (answer.Folder.TotalFile, answer.Folder.CurrentFile));
    }
}
