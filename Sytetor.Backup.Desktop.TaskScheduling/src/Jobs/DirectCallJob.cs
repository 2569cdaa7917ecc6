/*
 * A Quartz job whose Execute does nothing and completes at once.
 */
using Quartz;

namespace Sytetor.Backup.Desktop.TaskScheduling.Jobs;

public class DirectCallJob : IJob
{
    public Task Execute(IJobExecutionContext context)
    {
        return Task.CompletedTask;
    }
}
