/*
 * Flattens a schedule into name/type/value task parameters, appending them to a caller-supplied
 * list. AddTaskParameters writes the common entries and then dispatches on the schedule type to
 * one of three helpers, each adding its own fields. Every entry is built through the context's
 * object factory with the same two leading zero arguments.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {
        /// <summary>
        /// Appends in a fixed order: schedule type, then start time, then the type-specific
        /// entries. A Weekly schedule yields five entries (TaskScheduleType, StartTime,
        /// TaskWeeklyTimeType, TaskWeeklyTimeDay, Months), Daily and Periodic yield four, and
        /// OneTime yields one.
        /// </summary>
        protected void AddTaskParameters(ScheduleData scheduleData, List<TaskParameter> taskParameters)
        {
            // The key is the enum's type name rather than the property name, and the type column
            // uses the base type, which for an enum value is Enum.
            taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(TaskScheduleType),
                scheduleData.ScheduleType.GetType().BaseType.Name,
                scheduleData.ScheduleType.ToString()));

            // A one-time schedule records no start time, so its list ends after the schedule-type
            // entry.
            if (scheduleData.ScheduleType != TaskScheduleType.OneTime)
                taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(scheduleData.StartTime),
                scheduleData.StartTime.GetType().Name,
                scheduleData.StartTime.ToString()));

            // Any schedule type without a case here, OneTime included, adds nothing further.
            switch (scheduleData.ScheduleType)
            {
                case TaskScheduleType.Daily:
                    AddDailyTaskParameters(scheduleData, taskParameters);
                    break;
                case TaskScheduleType.Weekly:
                    AddWeeklyTaskParameters(scheduleData, taskParameters);
                    break;
                case TaskScheduleType.Periodic:
                    AddPeriodicTaskParameters(scheduleData, taskParameters);
                    break;
            }
        }
        /// <summary>
        /// Stores the period length followed by the unit it is measured in.
        /// </summary>
        protected void AddPeriodicTaskParameters(ScheduleData scheduleData, List<TaskParameter> taskParameters)
        {
            taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(scheduleData.Period),
                scheduleData.Period.GetType().Name,
                scheduleData.Period.ToString()));

            // As with the schedule type, the key is the enum's type name and the type column is
            // its base type's name.
            taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(TaskPeriodicTimeType),
                scheduleData.PeriodicTimeType.GetType().BaseType.Name,
                scheduleData.PeriodicTimeType.ToString()));
        }
        /// <summary>
        /// Stores the weekly time type and day as enum entries, then the months value.
        /// </summary>
        protected void AddWeeklyTaskParameters(ScheduleData scheduleData, List<TaskParameter> taskParameters)
        {
            taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(TaskWeeklyTimeType),
                scheduleData.WeeklyTimeType.GetType().BaseType.Name,
                scheduleData.WeeklyTimeType.ToString()));

            taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(TaskWeeklyTimeDay),
                scheduleData.WeeklyTimeDay.GetType().BaseType.Name,
                scheduleData.WeeklyTimeDay.ToString()));

            // Months is passed as the value directly, not through ToString like the other entries.
            taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(scheduleData.Months),
                scheduleData.Months.GetType().Name,
                scheduleData.Months));
        }
        /// <summary>
        /// Stores the daily time type as an enum entry, then the days value.
        /// </summary>
        protected void AddDailyTaskParameters(ScheduleData scheduleData, List<TaskParameter> taskParameters)
        {
            taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(TaskDailyTimeType),
                scheduleData.DailyTimeType.GetType().BaseType.Name,
                scheduleData.DailyTimeType.ToString()));

            // Days, like Months in the weekly case, is passed as the value without a ToString
            // call.
            taskParameters.Add(Context.ObjectFactory.CreateTaskParameter(
                0,
                0,
                nameof(scheduleData.Days),
                scheduleData.Days.GetType().Name,
                scheduleData.Days));
        }
    }
}
