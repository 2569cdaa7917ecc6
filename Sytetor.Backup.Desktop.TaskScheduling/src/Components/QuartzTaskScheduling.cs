/*
 * Drives a Quartz scheduler for backup tasks and keeps each task's stored TaskSchedule in step
 * with it. Each TaskBase gets one job and one trigger, both named "schedulerTask_{Id}" in group
 * "sytetorTasks". The task's "TaskScheduleType" parameter decides whether it gets a periodic
 * trigger, a cron trigger or no standing job (Manual). InitSchedulerAsync, or StartSchedulerAsync
 * on first use, must run before the other methods, because they use _scheduler without a null
 * check. The create, update and delete paths change Quartz first, then save the schedule through
 * the repository, copying Quartz's next fire time into NextExecutionTime as local time.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.TaskScheduling.Jobs;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.TaskScheduling.Components
{
    /// <summary>
    /// Scheduling contract for tasks; every per-task method finds its Quartz job from the TaskBase
    /// Id alone.
    /// </summary>
    public interface ITaskScheduling : IComponent<ITaskSchedulingContext>
    {
        Task InitSchedulerAsync();
        Task StartSchedulerAsync();
        Task StopSchedulerAsync();
        Task EnableSchedulerAsync(long taskBaseId);
        Task DisableSchedulerAsync(long taskBaseId);
        Task<TaskBase> CreateJobAsync<TJob>(TaskBase taskBase) where TJob : IJob;
        Task DeleteSchedulerAsync(TaskBase taskBase);
        Task DeleteSchedulerPhysciallyAsync(TaskBase taskBase);
        Task<TaskBase> UpdateSchedulerAsync(TaskBase taskBase);
        Task ExecuteSchedulerNowAsync(TaskBase taskBase);
    }

    public class QuartzTaskScheduling : ComponentBase<ITaskSchedulingContext>, ITaskScheduling
    {
        /// <summary>
        /// Null until InitSchedulerAsync assigns it; StopSchedulerAsync is the only member besides
        /// StartSchedulerAsync that tolerates the null state.
        /// </summary>
        public IScheduler? _scheduler = null;
        /// <summary>
        /// Injected factory that the scheduler uses to build job instances once InitSchedulerAsync
        /// installs it.
        /// </summary>
        public IJobFactory _jobFactory = null;

        /// <summary>
        /// Combined with the task Id and the group name to form every job and trigger key, e.g.
        /// task 7 becomes "schedulerTask_7" in "sytetorTasks".
        /// </summary>
        private string schedulerName = "schedulerTask";
        private string schedulerGroupName = "sytetorTasks";
        /// <summary>
        /// Persists TaskSchedule rows; the update calls return the saved entity, which replaces
        /// taskBase.TaskSchedule.
        /// </summary>
        private readonly IDataEntityRepository<TaskSchedule, long> _scheduleRepo;

        public QuartzTaskScheduling(ILifetimeScope lifetimeScope, IJobFactory jobFactory, IDataEntityRepository<TaskSchedule, long> scheduleRepo) : base(lifetimeScope)
        {
            _jobFactory = jobFactory;
            _scheduleRepo = scheduleRepo;
        }

        public async Task InitSchedulerAsync()
        {
            Logger.LogDebug("InitSchedulerAsync called");
            var factory = new StdSchedulerFactory();

            _scheduler = await factory.GetScheduler();

            // The factory is set before Start, so even the first firing builds its job through it.
            _scheduler.JobFactory = (_jobFactory);

            await _scheduler.Start();
        }

        /// <summary>
        /// Lazily initializes on first use; later calls bring the scheduler back out of standby.
        /// </summary>
        public async Task StartSchedulerAsync()
        {
            Logger.LogDebug("StartSchedulerAsync called");
            if (_scheduler is null)
            {
                await InitSchedulerAsync();
            }
            else
            {
                await _scheduler.Start();
            }
        }

        /// <summary>
        /// Standby halts firing without shutting the scheduler down, so StartSchedulerAsync can
        /// resume it; it does nothing if the scheduler was never created.
        /// </summary>
        public async Task StopSchedulerAsync()
        {
            Logger.LogDebug("StopSchedulerAsync called");
            if (_scheduler != null)
                await _scheduler.Standby();
        }
        /// <summary>
        /// Pausing the job key pauses its trigger; it is undone by EnableSchedulerAsync with the
        /// same Id.
        /// </summary>
        public async Task DisableSchedulerAsync(long taskBaseId)
        {
            Logger.LogDebug("DisableSchedulerAsync called");
            await _scheduler.PauseJob(new JobKey($"{schedulerName}_{taskBaseId}", schedulerGroupName));
        }

        public async Task EnableSchedulerAsync(long taskBaseId)
        {
            Logger.LogDebug("EnableSchedulerAsync called");
            await _scheduler.ResumeJob(new JobKey($"{schedulerName}_{taskBaseId}", schedulerGroupName));
        }

        public async Task<TaskBase> CreateJobAsync<TJob>(TaskBase taskBase) where TJob : IJob
        {
            Logger.LogDebug("CreateJobAsync called. Task Name: {taskBaseName}, Task Id: {taskBaseId}", taskBase.Name, taskBase.Id);

            // The "TaskScheduleType" parameter must exist, or .Value throws; any value other than
            // Periodic, Manual included, takes the cron path.
            if (taskBase.TaskParameters.FirstOrDefault(x => x.Name == "TaskScheduleType").Value == TaskScheduleType.Periodic.ToString())
            {
                return await CreatePeriodicSchedulerJobAsync<TJob>(taskBase);
            }
            else
            {
                return await CreateCronSchedulerJobTaskAsync<TJob>(taskBase);
            }
        }

        /// <summary>
        /// Keeps the schedule row but removes the Quartz job; for Manual tasks, the row is saved
        /// without changes.
        /// </summary>
        public async Task DeleteSchedulerAsync(TaskBase taskBase)
        {
            Logger.LogDebug("DeleteSchedulerAsync called. Task Name: {taskBaseName}, Task Id: {taskBaseId}", taskBase.Name, taskBase.Id);

            if (taskBase.TaskParameters.FirstOrDefault(x => x.Name == "TaskScheduleType").Value != TaskScheduleType.Manual.ToString())
            {
                await DeleteJobAsync(taskBase.Id);

                taskBase.TaskSchedule.NextExecutionTime = null;
            }

            // Saves the schedule whichever branch ran, so a cleared NextExecutionTime reaches
            // storage.
            await _scheduleRepo.UpdateAsync(taskBase.TaskSchedule);
        }

        /// <summary>
        /// Unlike DeleteSchedulerAsync, removes the schedule row itself after removing any Quartz
        /// job.
        /// </summary>
        public async Task DeleteSchedulerPhysciallyAsync(TaskBase taskBase)
        {
            Logger.LogDebug("DeleteSchedulerPhysciallyAsync called. Task Name: {taskBaseName}, Task Id: {taskBaseId}", taskBase.Name, taskBase.Id);

            if (taskBase.TaskParameters.FirstOrDefault(x => x.Name == "TaskScheduleType").Value != TaskScheduleType.Manual.ToString())
            {
                await DeleteJobAsync(taskBase.Id);
            }

            await _scheduleRepo.DeleteAsync(taskBase.TaskSchedule);
        }

        /// <summary>
        /// Reconciles Quartz with the task's current schedule type: it creates a missing job,
        /// rebuilds an existing trigger, or removes the job when the type is now Manual.
        /// </summary>
        public async Task<TaskBase> UpdateSchedulerAsync(TaskBase taskBase)
        {
            Logger.LogDebug("UpdateSchedulerAsync called. Task Name: {taskBaseName}, Task Id: {taskBaseId}", taskBase.Name, taskBase.Id);

            var oldTrigger = await _scheduler.GetTrigger(new TriggerKey($"{schedulerName}_{taskBase.Id}", schedulerGroupName));

            if (taskBase.TaskParameters.FirstOrDefault(x => x.Name == "TaskScheduleType").Value != TaskScheduleType.Manual.ToString())
            {
                if(oldTrigger is null)
                {
                    // No trigger exists yet, e.g. the task was Manual before, so it is created
                    // from scratch as an EventJob.
                    return await CreateJobAsync<EventJob>(taskBase);
                }

                // Starting from the old trigger's builder keeps its settings; only identity,
                // schedule, start time and job binding are overwritten below.
                TriggerBuilder triggerBuilder = oldTrigger.GetTriggerBuilder();
                Logger.LogDebug("Old trigger and trigger builder received");

                ITrigger trigger;

                if (taskBase.TaskParameters.FirstOrDefault(x => x.Name == "TaskScheduleType").Value == TaskScheduleType.Periodic.ToString())
                {
                    trigger = CreatePeriodicTrigger(taskBase, triggerBuilder);
                }
                else
                {
                    trigger = CreateCronTrigger(taskBase, triggerBuilder);
                }

                Logger.LogDebug("Trigger updated");

                // RescheduleJob returns null when no trigger with the old key is found.
                var nextExecutionTime = await _scheduler.RescheduleJob(oldTrigger.Key, trigger);

                // On null, the previous NextExecutionTime is kept; otherwise the DateTimeOffset is
                // converted to local time.
                taskBase.TaskSchedule.NextExecutionTime = nextExecutionTime != null ? nextExecutionTime.Value.LocalDateTime : taskBase.TaskSchedule.NextExecutionTime;

                taskBase.TaskSchedule = await _scheduleRepo.UpdateAsync(taskBase.TaskSchedule);

                // Thrown only after the save, so the schedule is already stored with the unchanged
                // NextExecutionTime.
                if(nextExecutionTime is null)
                {
                    throw new Exception("Trigger Not Found");
                }

                return taskBase;
            }

            // Switching to Manual removes the standing job, which Manual tasks do not have.
            if (oldTrigger is not null)
            {
                await DeleteJobAsync(taskBase.Id);
            }

            taskBase.TaskSchedule.NextExecutionTime = null;

            taskBase.TaskSchedule = await _scheduleRepo.UpdateAsync(taskBase.TaskSchedule);

            return taskBase;
        }

        /// <summary>
        /// Scheduled tasks are fired once now by their existing job key, on top of their normal
        /// trigger; Manual tasks get a temporary one-shot job.
        /// </summary>
        public async Task ExecuteSchedulerNowAsync(TaskBase taskBase)
        {
            Logger.LogDebug("ExecuteSchedulerNowAsync called. Task Name: {taskBaseName}, Task Id: {taskBaseId}", taskBase.Name, taskBase.Id);

            if (taskBase.TaskParameters.FirstOrDefault(x => x.Name == "TaskScheduleType").Value != TaskScheduleType.Manual.ToString())
            {
                await _scheduler.TriggerJob(new JobKey($"{schedulerName}_{taskBase.Id}", schedulerGroupName));
            }
            else
            {
                await ExecuteManualJobAsync(taskBase.Id);
            }
        }

        #region Privates
        /// <summary>
        /// Builds an EventJob with a StartNow trigger that has no repeat schedule, so it fires
        /// once, under the same key a scheduled job would use.
        /// </summary>
        private async Task ExecuteManualJobAsync(long taskBaseId)
        {
            try
            {
                Logger.LogDebug("ExecuteManualJobAsync called.");

                IJobDetail job = JobBuilder.Create<EventJob>()
                    .WithIdentity($"{schedulerName}_{taskBaseId}", schedulerGroupName)
                    .UsingJobData("schedulerTaskId", taskBaseId.ToString())
                    .Build();

                ITrigger? trigger = TriggerBuilder.Create()
                .WithIdentity($"{schedulerName}_{taskBaseId}", schedulerGroupName).StartNow()
                    .Build();

                await _scheduler.ScheduleJob(job, trigger);
            }
            catch (Exception er)
            {
                Logger.LogError(er.Message);

                // Removes anything stored under the key before rethrowing, so a later manual run
                // can schedule the same key again.
                await _scheduler.DeleteJob(new JobKey($"{schedulerName}_{taskBaseId}", schedulerGroupName));

                throw;
            }
        }

        /// <summary>
        /// A missing job is only logged and counts as success; an existing job that Quartz fails to
        /// delete raises an exception.
        /// </summary>
        private async Task DeleteJobAsync(long taskBaseId)
        {
            Logger.LogDebug("DeleteJobAsync called.");

            var existingJobDetail = await _scheduler.GetJobDetail(new JobKey($"{schedulerName}_{taskBaseId}", schedulerGroupName));

            if (existingJobDetail is null)
            {
                Logger.LogInformation($"{schedulerName}_{taskBaseId} schedule not found");

                return;
            }

            if (!(await _scheduler.DeleteJob(new JobKey($"{schedulerName}_{taskBaseId}", schedulerGroupName))))
            {
                throw new Exception("Delete failed");
            }
        }

        /// <summary>
        /// ScheduleJob returns the first fire time, which becomes NextExecutionTime before the
        /// schedule is saved.
        /// </summary>
        private async Task<TaskBase> CreateCronSchedulerJobTaskAsync<TJob>(TaskBase taskBase) where TJob : IJob
        {
            Logger.LogDebug("CreateCronSchedulerJobTaskAsync called. Task Name: {taskBaseName}, Task Id: {taskBaseId}", taskBase.Name, taskBase.Id);

            IJobDetail jobDetail = JobBuilder.Create<TJob>()
                .WithIdentity($"{schedulerName}_{taskBase.Id}", schedulerGroupName)
                .UsingJobData("schedulerTaskId", taskBase.Id.ToString())
                .Build();

            Logger.LogDebug("Job named {schedulerName}_{taskBaseId} was created", schedulerName, taskBase.Id);

            ITrigger trigger = CreateCronTrigger(taskBase, TriggerBuilder.Create());

            Logger.LogDebug("Trigger named {schedulerName}_{taskBaseId} was created", schedulerName, taskBase.Id);

            taskBase.TaskSchedule.NextExecutionTime = (await _scheduler.ScheduleJob(jobDetail, trigger)).LocalDateTime;

            taskBase.TaskSchedule = await _scheduleRepo.UpdateAsync(taskBase.TaskSchedule);

            return taskBase;
        }

        /// <summary>
        /// Same flow as the cron path, but with a simple hour-based trigger built from the task's
        /// StartTime and Period parameters.
        /// </summary>
        private async Task<TaskBase> CreatePeriodicSchedulerJobAsync<TJob>(TaskBase taskBase) where TJob : IJob
        {
            Logger.LogDebug("CreatePeriodicSchedulerJobAsync called. Task Name: {taskBaseName}, Task Id: {taskBaseId}", taskBase.Name, taskBase.Id);

            IJobDetail jobDetail = JobBuilder.Create<TJob>()
                .WithIdentity($"{schedulerName}_{taskBase.Id}", schedulerGroupName)
                .UsingJobData("schedulerTaskId", taskBase.Id.ToString())
                .Build();

            ITrigger trigger = CreatePeriodicTrigger(taskBase, TriggerBuilder.Create());

            Logger.LogDebug("Trigger named {schedulerName}_{taskBaseId} was created", schedulerName, taskBase.Id);

            taskBase.TaskSchedule.NextExecutionTime = (await _scheduler.ScheduleJob(jobDetail, trigger)).LocalDateTime;

            taskBase.TaskSchedule = await _scheduleRepo.UpdateAsync(taskBase.TaskSchedule);

            return taskBase;
        }

        /// <summary>
        /// Binds the trigger to the task's job key with ForJob, which the update path relies on
        /// when passing a rebuilt trigger to RescheduleJob.
        /// </summary>
        private ITrigger CreateCronTrigger(TaskBase taskBase, TriggerBuilder triggerBuilder)
        {
            return triggerBuilder.WithIdentity($"{schedulerName}_{taskBase.Id}", schedulerGroupName)
                .WithCronSchedule(taskBase.TaskSchedule.CronString)
                .ForJob($"{schedulerName}_{taskBase.Id}", schedulerGroupName)
                .Build();
        }

        /// <summary>
        /// Reads the "StartTime", "Period" and "TaskPeriodicTimeType" parameters; each one read
        /// through .Value must be present.
        /// </summary>
        private ITrigger CreatePeriodicTrigger(TaskBase taskBase, TriggerBuilder triggerBuilder)
        {
            var startTimetaskParameter = taskBase.TaskParameters.FirstOrDefault(x => x.Name == "StartTime");

            // Parsed with the current culture's date format, so the stored string must match it.
            var startTime = Convert.ToDateTime(startTimetaskParameter.Value);

            if (startTime <= DateTime.Now)
            {
                // A start at or before now moves to one minute from now, e.g. a StartTime of 10:00
                // read at 10:30 becomes 10:31. The parameter is rewritten in place, so the
                // caller's TaskBase carries the new value.
                startTimetaskParameter.Value = (DateTime.Now + TimeSpan.FromMinutes(1)).ToString();
                Logger.LogWarning("A job to run in the past tense cannot be created. Creating a new start date... Old Start Date: {startTime}, New Start Date: {tPStartTime}", startTime, startTimetaskParameter.Value);
                // Parsed back from the rewritten string, so the trigger and the stored parameter
                // agree.
                startTime = Convert.ToDateTime(startTimetaskParameter.Value);
            }

            var period = Convert.ToInt32(taskBase.TaskParameters.FirstOrDefault(x => x.Name == "Period").Value);

            // When TaskPeriodicTimeType is Day the period is multiplied by 24 before being used
            // as an hour interval, so a Period of 2 gives a 48-hour interval; Hour uses Period as
            // hours unchanged.
            if (taskBase.TaskParameters.FirstOrDefault(x => x.Name == "TaskPeriodicTimeType").Value == TaskPeriodicTimeType.Day.ToString())
            {
                period *= 24;
            }

            return triggerBuilder
               .WithIdentity($"{schedulerName}_{taskBase.Id}", schedulerGroupName)
               .StartAt(startTime)
       .WithSimpleSchedule(x => x.WithIntervalInHours(period).RepeatForever().WithMisfireHandlingInstructionIgnoreMisfires())
       .Build();
        }
        #endregion
    }
}
