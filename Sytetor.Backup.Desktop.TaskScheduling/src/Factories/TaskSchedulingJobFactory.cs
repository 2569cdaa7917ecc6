/*
 * Lets Quartz build jobs through Autofac by resolving each fired trigger's job type from the held
 * lifetime scope.
 */
using Autofac;
using Quartz;
using Quartz.Spi;

namespace Sytetor.Backup.Desktop.TaskScheduling.Factories;

public class TaskSchedulingJobFactory : IJobFactory
{
    private readonly ILifetimeScope _scope;

    public TaskSchedulingJobFactory(ILifetimeScope scope)
    {
        _scope = scope;
    }
    
    public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
    {
        // The job type must be registered in the scope, or Resolve throws.
        return (IJob)_scope.Resolve(bundle.JobDetail.JobType);
    }

    /// <summary>
    /// Empty, so nothing is done with a job Quartz returns.
    /// </summary>
    public void ReturnJob(IJob job)
    {
    }
}
