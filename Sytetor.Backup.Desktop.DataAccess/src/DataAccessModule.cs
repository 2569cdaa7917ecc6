/*
 * Registers the core data access module. On start, it runs a background loop that reads the byte
 * length of Data/CloudBackup.App.db under the workspace path every 300 seconds. The loop then asks
 * the SQLite utility to set the allocated file length to a step size. Steps begin at 524,288,000
 * bytes and grow by 209,715,200 bytes. The loop waits 10 seconds before its first check and ends
 * once IsRunning returns false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;

namespace Sytetor.Backup.Desktop.DataAccess
{
    public class DataAccessModule : Interoperability.Base.Encapsulation.Module.ModuleBase<IDataAccessContext>, Interoperability.Domains.DataAccess.IDataAccessModule
    {
        private Task? _scheduleTask;
        private readonly ISqliteDatabaseUtility _sqliteDatabaseUtility;

        /// <summary>
        /// Sets fixed metadata: a free core module with load order 1, already marked Loaded when
        /// constructed.
        /// </summary>
        public DataAccessModule(ILifetimeScope lifetimeScope, ISqliteDatabaseUtility sqliteDatabaseUtility) : base(lifetimeScope)
        {
            Id = Guid.Parse("{FC31DD4A-78D8-4DA4-BBAA-657E5B58F823}");
            Name = "Data Access Module";
            RequiredLicense = LicenseType.Free;
            Status = ModuleStatus.Loaded;
            Type = ModuleType.Core;
            LoadOrder = 1;

            _sqliteDatabaseUtility = sqliteDatabaseUtility;
        }

        protected override async Task<bool> StartInternalAsync(object? requester)
        {
            // A new loop starts only when none exists or the previous one has run to completion,
            // been cancelled or faulted, so repeated starts do not run two loops side by side.
            if (_scheduleTask is null || _scheduleTask.Status >= TaskStatus.RanToCompletion)
                _scheduleTask = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));

                    while (IsRunning())
                    {
                        // The empty catch below swallows any exception, such as a missing database
                        // file, so the loop keeps polling.
                        try
                        {
                            var thresholdDatabaseSizeInBytes = 524_288_000;
                            var incrementalDatabaseSizeInBytes = 209_715_200;
                            var bufferSizeToBeReleasedInBytes = 1_048_576;

                            var fileInfo = new FileInfo(System.IO.Path.Join(IRuntimeInfo.WorkspacePathS, "Data", "CloudBackup.App.db"));
                            var databaseSizeInKBytes = fileInfo.Length;

                            // A length below the threshold is raised to it, which makes the
                            // residue and the ratio zero.
                            var databaseSizeUntilThresholdCrossedInKBytes = Math.Max(databaseSizeInKBytes, thresholdDatabaseSizeInBytes);
                            var residueDatabaseSizeInKBytes = databaseSizeUntilThresholdCrossedInKBytes - thresholdDatabaseSizeInBytes;

                            var ratio = Math.Ceiling(residueDatabaseSizeInKBytes / (double)incrementalDatabaseSizeInBytes);

                            // For a 600,000,000-byte file: residue is 75,712,000, ratio is
                            // ceil(0.36)=1, target is 734,003,200 and maintain is 524,288,000.
                            // Because 600,000,000 is more than 525,336,576, 734,003,200 is
                            // requested. Any file under the threshold requests 524,288,000.
                            var databaseSizeInKBytesToIncrease = thresholdDatabaseSizeInBytes + (long)Math.Round(incrementalDatabaseSizeInBytes * ratio);
                            var databaseSizeInKBytesToMaintain = databaseSizeInKBytesToIncrease - incrementalDatabaseSizeInBytes;

                            if (Math.Max(databaseSizeInKBytes, thresholdDatabaseSizeInBytes) > databaseSizeInKBytesToMaintain + bufferSizeToBeReleasedInBytes)
                            {
                                await _sqliteDatabaseUtility.SetAllocatedDatabaseFileLengthAsync(databaseSizeInKBytesToIncrease);
                            }
                        }
                        catch { }

                        await Task.Delay(TimeSpan.FromSeconds(300));
                    }
                });

            return await base.StartInternalAsync(requester);
        }
    }
}
