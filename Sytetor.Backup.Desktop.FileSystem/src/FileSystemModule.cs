/*
 * Runs a daily background pass once started: after a short startup delay, each pass fetches a
 * file-exception report for the current time, sends its exceptions when there are any, then clears
 * the service's cache. StartAsync launches the loop on a worker task kept in _scheduleTask, with
 * its own token source in _cts. StopAsync cancels that source before the base stop runs.
 * SynchFileExceptionsAsync can also be called directly, outside the loop.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;

namespace Sytetor.Backup.Desktop.FileSystem
{
    public class FileSystemModule : ModuleBase<IFileSystemContext>, IFileSystemModule
    {
        private readonly IFileExceptionHistoryService _fileExceptionHistoryService;
        private CancellationTokenSource? _cts;
        private Task? _scheduleTask;


        public FileSystemModule(ILifetimeScope lifetimeScope,
            IFileExceptionHistoryService fileExceptionHistoryService) : base(lifetimeScope)
        {
            Id = Guid.Parse("{969F2905-8B1E-47E2-A70D-3211A7499E27}");
            Name = "File System Module";
            RequiredLicense = LicenseType.None;
            Status = ModuleStatus.Idle;
            Type = ModuleType.System;
            LoadOrder = 4;

            _fileExceptionHistoryService = fileExceptionHistoryService;
        }

        protected override async Task<bool> InitializeInternalAsync(object requester)
        {
            return await base.InitializeInternalAsync(requester);
        }

        public override async Task<bool> StartAsync(object requester)
        {
            // A new loop starts only when none exists or the previous one has finished, so a
            // second StartAsync while the loop is running leaves it alone.
            if (_scheduleTask is null || _scheduleTask.IsCompleted || _scheduleTask.IsCanceled)
                _scheduleTask = Task.Run(async () =>
                {
                    // Each run gets a fresh token source, which StopAsync later cancels.
                    _cts = new();
                    var ct = _cts.Token;
                    var startTime = DateTime.MinValue;

                    // The first pass is held back five seconds after start.
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);

                    // A cancellation raised by the wait below is swallowed only when this token
                    // was cancelled, and the loop then exits through this condition.
                    while (!ct.IsCancellationRequested)
                        try
                        {
                            startTime = DateTime.Now;

                            // A failed pass is logged and the loop still waits for the next day.
                            try
                            {
                                //Synchronize File Exceptions
                                await SynchFileExceptionsAsync();

                                //Clear Cache
                                await _fileExceptionHistoryService.ClearAsync(Context.MessageFactory.CreateServiceRequest(this));
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError(ex, "Refreshing File Exception failed");
                            }

                            //Calculate Look Up Date
                            TimeSpan diff = DateTime.Now - startTime;
                            // The pass time is subtracted to keep starts about a day apart: a pass
                            // that took 10 minutes is followed by a wait of 23 hours 50 minutes.
                            await Task.Delay(TimeSpan.FromHours(24) - diff, ct);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                        }
                });

            // Returns at once without waiting for the loop's first pass.
            return true;
        }

        // Ends the file-exception loop that StartAsync runs: its token is the one the comments above say a cancellation comes through.
        public override async Task<bool> StopAsync(object requester)
        {
            _cts?.Cancel();
            return await base.StopAsync(requester);
        }

        public async Task<bool> SynchFileExceptionsAsync()
        {
            var dateTime = DateTime.Now;

            Logger.LogDebug("Refreshing File Exception is started. Searching Date is :{date}", dateTime);

            //Response From API
            var response = await _fileExceptionHistoryService.GetExceptionReportAsync(
                Context.MessageFactory.CreateServiceRequest(this, dateTime));

            // When the report has no data, nothing is logged or sent.
            if (response.Data is not null)
            {
                Logger.LogDebug(@"File Exception Requesting Model :  {fileResultDataCount}",response.Data);

                //Send File Exceptions
                if (response.Data.Exceptions.Count > 0)
                    await _fileExceptionHistoryService.SendFileExceptionAsync(
                        Context.MessageFactory.CreateServiceRequest(this, response.Data));
            }

            Logger.LogDebug("Refreshing File Exception is finished");

            // Always reports true, so a failed fetch or send shows up only as a thrown exception.
            return true;
        }
    }
}
