/*
 * Checks the status change rules of the application status descriptor and of a component base. A
 * change takes effect only when its handler returns true, and a handler that throws leaves the old
 * status. A component refuses a second change while a first one still awaits its handler. The
 * descriptor tests pass handler lambdas to ChangeStatusAsync that inspect the descriptor during
 * the transition. The last test checks which statuses a stop request accepts.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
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

        Assert.False(await descriptor.ChangeStatusAsync(toRunning, () =>
        {
            // Evaluated inside the handler, so it records the state during the transition: the
            // test expects paused and not running while the handler runs.
            pausedDuringTransition = descriptor.IsPaused() && !descriptor.IsRunning();
            return Task.FromResult(false);
        }));
        Assert.True(pausedDuringTransition);
        // The handler returned false, so Initialized must remain and the Enforced mode is not yet
        // applied.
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

        await Assert.ThrowsAsync<InvalidOperationException>(() => descriptor.ChangeStatusAsync(
            new ApplicationStatusChangeRequest { NewStatus = ApplicationStatus.StoppedDueUserRequest },
            () => throw new InvalidOperationException()));

        // The handler threw before returning anything, so neither the new status nor the paused
        // transition state may remain.
        Assert.Equal(ApplicationStatus.Running, descriptor.Status);
        Assert.True(descriptor.IsRunning());
        Assert.False(descriptor.IsPaused());
    }

    private class GatedComponent : ComponentBase
    {
        /// <summary>
        /// Exposes the protected TryChangeStatusAsync so the test can call it directly.
        /// </summary>
        public Task<bool> ChangeAsync(ComponentStatus status, Func<Task<bool>> handler) => TryChangeStatusAsync(status, handler);
    }

    [Fact]
    public async Task ComponentChange_IsRefusedWhileAnotherAwaitsItsHandler()
    {
        var component = new GatedComponent();
        var gate = new TaskCompletionSource<bool>();
        // Not awaited: the gate's task stays pending, so this change is held inside its handler
        // while the next calls run.
        var toRunning = component.ChangeAsync(ComponentStatus.Running, () => gate.Task);

        // Both calls are refused while the first change is pending, so the refusal is not limited
        // to the first attempt.
        Assert.False(await component.ChangeAsync(ComponentStatus.Stopped, () => Task.FromResult(true)));
        Assert.False(await component.ChangeAsync(ComponentStatus.Stopped, () => Task.FromResult(true)));
        // Completing the gate with true lets the held change finish and apply Running.
        gate.SetResult(true);

        Assert.True(await toRunning);
        Assert.Equal(ComponentStatus.Running, component.Status);
    }

    [Fact]
    public void StopRequest_TakesOnlyStatusesThatStop()
    {
        Assert.Equal(ApplicationStatus.StoppedDueUserRequest, new ApplicationStopRequest(ApplicationStatus.StoppedDueUserRequest).StopReason);
        Assert.True(new ApplicationStatusDescriptor { Status = ApplicationStatus.RequiresLicense }.IsStopped());
        // Running is not a stopping status, so the constructor rejects it.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ApplicationStopRequest(ApplicationStatus.Running));
    }
}
