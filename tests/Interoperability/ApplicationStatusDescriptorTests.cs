using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

public class ApplicationStatusDescriptorTests
{
    [Fact]
    public async Task ChangeStatus_AppliesOnlyWhatTheHandlerAccepts()
    {
        var descriptor = new ApplicationStatusDescriptor { Status = ApplicationStatus.Initialized };
        var toRunning = new ApplicationStatusChangeRequest { NewStatus = ApplicationStatus.Running, NewStatusMode = ApplicationStatusMode.Enforced };
        var pausedDuringTransition = false;

        // While the handler runs, the descriptor must read as paused and not running; a false
        // result leaves the old status.
        Assert.False(await descriptor.ChangeStatusAsync(toRunning, () =>
        {
            pausedDuringTransition = descriptor.IsPaused() && !descriptor.IsRunning();
            return Task.FromResult(false);
        }));
        Assert.True(pausedDuringTransition);
        Assert.Equal(ApplicationStatus.Initialized, descriptor.Status);

        Assert.True(await descriptor.ChangeStatusAsync(toRunning, () => Task.FromResult(true)));
        Assert.Equal(ApplicationStatus.Running, descriptor.Status);
        Assert.Equal(ApplicationStatusMode.Enforced, descriptor.StatusMode);
        Assert.True(descriptor.IsRunning());
    }

    [Fact]
    public async Task ChangeStatus_FailingHandlerLeavesStatusAndNoTransition()
    {
        var descriptor = new ApplicationStatusDescriptor { Status = ApplicationStatus.Running };

        // The handler's exception must reach the caller, and the status and transition flags must
        // be restored before it does.
        await Assert.ThrowsAsync<InvalidOperationException>(() => descriptor.ChangeStatusAsync(
            new ApplicationStatusChangeRequest { NewStatus = ApplicationStatus.StoppedDueUserRequest },
            () => throw new InvalidOperationException()));

        Assert.Equal(ApplicationStatus.Running, descriptor.Status);
        Assert.True(descriptor.IsRunning());
        Assert.False(descriptor.IsPaused());
    }

    [Fact]
    public void StopRequest_TakesOnlyStatusesThatStop()
    {
        // The constructor accepts only stopping statuses and throws ArgumentOutOfRangeException
        // for any other. RequiresLicense counts as stopped.
        Assert.Equal(ApplicationStatus.StoppedDueUserRequest, new ApplicationStopRequest(ApplicationStatus.StoppedDueUserRequest).StopReason);
        Assert.True(new ApplicationStatusDescriptor { Status = ApplicationStatus.RequiresLicense }.IsStopped());
        Assert.Throws<ArgumentOutOfRangeException>(() => new ApplicationStopRequest(ApplicationStatus.Running));
    }
}
