/*
 * Downloads a multi-part USN stream from the API into a local file and tracks each download in an
 * in-memory table of monitors keyed by operation id. DownloadAsync turns away a second active
 * download for the same cloud item and path, clears that pair's finished entries and recreates the
 * file. It then gives the stream to a UsnPartDownloader and polls it every 100 ms until it
 * finishes or records an error. The polling loop feeds SetMonitor and EndMonitor records the
 * outcome, while CancelDownload reaches a running download through the cancellation source
 * registered under its operation id. GetUsnDownloads returns the newest monitors and prunes old
 * finished ones.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class UsnBackupDownloader : ComponentBase<IDatabaseBackupContext>, IUsnBackupDownloader
    {
        private readonly IUsnStreamApiClient _usnStreamApiClient;
        /// <summary>
        /// Shared by every call: DownloadAsync overwrites it just before AddMonitor copies it into
        /// the new monitor.
        /// </summary>
        public int TotalPartCount = 0;
        public int ErrorOccuredTerminatePlease = 0;
        /// <summary>
        /// Entries stay after a download ends, until DownloadAsync clears them for the same item
        /// and path or GetUsnDownloads prunes them.
        /// </summary>
        private ConcurrentDictionary<string, UsnDownloadMonitor> DownloadMonitors = new ConcurrentDictionary<string, UsnDownloadMonitor>();
        /// <summary>
        /// Holds a source only while a download's inner try block runs, so CancelDownload can reach
        /// only downloads in that window.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokenSources = new();

        public UsnBackupDownloader(ILifetimeScope scope, IUsnStreamApiClient usnStreamApiClient) : base(scope)
        {
            _usnStreamApiClient = usnStreamApiClient;
        }

        public long TotalLength { get; set; } = 0;

        public async Task<bool> DownloadAsync(string operationId, int totalPart, string downloadPath, long totalLength, string fileName, long databaseItemCloudId)
        {
            Logger.LogInformation(
                "Download started. OperationId: {OperationId}, File: {FileName}, Path: {DownloadPath}, TotalParts: {TotalPart}, TotalLength: {TotalLengthMB:F2} MB, DatabaseItemCloudId: {DatabaseItemCloudId}",
                operationId, fileName, downloadPath, totalPart, totalLength / (1024.0 * 1024.0), databaseItemCloudId);

            // Active means Pending or InProgress, and both cloud id and destination must match, so
            // the same item may still download to a different path.
            var existingDownloads = DownloadMonitors.Values
                .Where(m => m.DatabaseItemCloudId == databaseItemCloudId &&
                            m.Destination == downloadPath &&
                            (m.Status == UsnDownloadStatus.Pending || m.Status == UsnDownloadStatus.InProgress))
                .ToList();

            if (existingDownloads.Count > 0)
            {
                Logger.LogWarning(
                    "Download rejected. DatabaseItemCloudId: {DatabaseItemCloudId} already has {Count} active download(s)",
                    databaseItemCloudId, existingDownloads.Count);
                return false;
            }

            // Every match left here has already ended, because active ones returned above, so this
            // only drops stale history for this item and path.
            var completedDownloads = DownloadMonitors
                .Where(kvp => kvp.Value.DatabaseItemCloudId == databaseItemCloudId &&
                             kvp.Value.Destination == downloadPath)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in completedDownloads)
            {
                DownloadMonitors.TryRemove(key, out _);
            }

            if (System.IO.File.Exists(downloadPath))
            {
                Logger.LogWarning("File already exists, deleting before download. Path: {DownloadPath}", downloadPath);
                System.IO.File.Delete(downloadPath);
            }

            // The stream is opened before the outer try, whose finally disposes it on every path
            // after this point.
            var outputStream = new FileStream(path: downloadPath, FileMode.Create, FileAccess.Write);

            try
            {
                // These must be set before AddMonitor, which reads them into the monitor.
                TotalPartCount = totalPart;
                TotalLength = totalLength;
                AddMonitor(operationId, downloadPath, fileName, databaseItemCloudId);

                var cts = new CancellationTokenSource();
                // Registered under the operation id so CancelDownload can look it up; the indexer
                // replaces any earlier source under the same id.
                _cancellationTokenSources[operationId] = cts;

                try
                {
                    var downloader = new UsnPartDownloader(_usnStreamApiClient, outputStream, operationId, totalPart, cts.Token);

                    DateTime lastLogTime = DateTime.UtcNow;
                    long lastLoggedBytes = 0;

                    // Cancelling does not break this loop by itself; it ends only when the
                    // downloader sets its finish event or stores an error.
                    while (!downloader.finishEvent.IsSet && downloader.errorException == null)
                    {
                        SetMonitor(operationId, downloader.totalWrittenBytesSoFar);

                        var now = DateTime.UtcNow;
                        // For example, 60 MiB written over 5 s logs 12 MiB/s, and 300 of 1200 MiB
                        // logs 25%; a zero total length logs 0%.
                        if ((now - lastLogTime).TotalSeconds >= 5)
                        {
                            var currentWritten = Interlocked.Read(ref downloader.totalWrittenBytesSoFar);
                            var bytesPerSecond = (currentWritten - lastLoggedBytes) / (now - lastLogTime).TotalSeconds;
                            var percentComplete = totalLength > 0 ? Math.Round(currentWritten / (double)totalLength * 100, 2) : 0;
                            Logger.LogInformation(
                                "Download progress for {OperationId}: {Percentage}% ({WrittenMB:F2}/{TotalMB:F2} MB), Speed: {SpeedMBps:F2} MB/s",
                                operationId, percentComplete, currentWritten / (1024.0 * 1024.0), totalLength / (1024.0 * 1024.0), bytesPerSecond / (1024.0 * 1024.0));
                            lastLogTime = now;
                            lastLoggedBytes = currentWritten;
                        }

                        // Progress in the monitor can lag the real written count by up to this
                        // delay.
                        await Task.Delay(100);
                    }

                    // Runs for success, error and cancellation alike, before the outcome is
                    // decided; if it throws, the catch below marks the monitor as Error.
                    await _usnStreamApiClient.DownloadTerminateAsync(operationId);

                    var totalWritten = Interlocked.Read(ref downloader.totalWrittenBytesSoFar);

                    // Checked before the error, so a cancelled download that also stored an
                    // exception is reported as Canceled and returns false instead of throwing.
                    if (cts.IsCancellationRequested)
                    {
                        Logger.LogWarning(
                            "Download cancelled. OperationId: {OperationId}, DatabaseItemCloudId: {DatabaseItemCloudId}, Written: {WrittenMB:F2} MB",
                            operationId, databaseItemCloudId, totalWritten / (1024.0 * 1024.0));
                        EndMonitor(operationId, UsnDownloadStatus.Canceled);
                        return false;
                    }

                    if (downloader.errorException != null)
                    {
                        Logger.LogError(downloader.errorException,
                            "Download failed. OperationId: {OperationId}, DatabaseItemCloudId: {DatabaseItemCloudId}, Written: {WrittenMB:F2}/{TotalMB:F2} MB",
                            operationId, databaseItemCloudId, totalWritten / (1024.0 * 1024.0), totalLength / (1024.0 * 1024.0));
                        // The status is set before rethrowing, so the catch filter below no longer
                        // matches and keeps this message.
                        EndMonitor(operationId, UsnDownloadStatus.Error, downloader.errorException.Message);
                        throw downloader.errorException;
                    }

                    EndMonitor(operationId, UsnDownloadStatus.Success);
                    Logger.LogInformation(
                        "Download succeeded. OperationId: {OperationId}, DatabaseItemCloudId: {DatabaseItemCloudId}, Written: {WrittenMB:F2} MB",
                        operationId, databaseItemCloudId, totalWritten / (1024.0 * 1024.0));

                    return true;
                }
                catch (Exception ex) when (DownloadMonitors.TryGetValue(operationId, out var activeMonitor) &&
                                           (activeMonitor.Status == UsnDownloadStatus.Pending || activeMonitor.Status == UsnDownloadStatus.InProgress))
                {
                    // The filter matches only while the monitor is still Pending or InProgress, so
                    // it catches exceptions that no branch above recorded, such as from creating
                    // the downloader or the terminate call.
                    EndMonitor(operationId, UsnDownloadStatus.Error, ex.Message);
                    throw;
                }
                finally
                {
                    // Removed before disposal so later CancelDownload calls no longer find this
                    // source.
                    _cancellationTokenSources.TryRemove(operationId, out _);
                    cts.Dispose();
                }
            }
            finally
            {
                if (outputStream is not null)
                {
                    // This runs after the monitor's final status is set, so a Success status can
                    // be read briefly before the file is closed.
                    await outputStream.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Signals every active download of the item across all destinations; DownloadAsync itself
        /// marks each one Canceled once its loop ends.
        /// </summary>
        public void CancelDownload(long databaseItemCloudId)
        {
            var operationIds = DownloadMonitors
                .Where(kvp => kvp.Value.DatabaseItemCloudId == databaseItemCloudId &&
                             (kvp.Value.Status == UsnDownloadStatus.Pending ||
                              kvp.Value.Status == UsnDownloadStatus.InProgress))
                .Select(kvp => kvp.Key)
                .ToList();

            if (operationIds.Count == 0)
            {
                Logger.LogWarning(
                    "No active downloads found for DatabaseItemCloudId: {DatabaseItemCloudId}",
                    databaseItemCloudId);
                return;
            }

            foreach (var operationId in operationIds)
            {
                // A monitor is added before its source is registered, so a just-started Pending
                // download can be missing here and is skipped.
                if (_cancellationTokenSources.TryGetValue(operationId, out var cts))
                {
                    Logger.LogWarning(
                        "Cancelling download. OperationId: {OperationId}, DatabaseItemCloudId: {DatabaseItemCloudId}",
                        operationId, databaseItemCloudId);
                    cts.Cancel();
                }
            }
        }

        /// <summary>
        /// TryAdd leaves any entry already under this operation id in place and the new monitor is
        /// dropped.
        /// </summary>
        private void AddMonitor(string operationId, string destination, string fileName, long databaseItemCloudId)
        {
            DownloadMonitors.TryAdd(operationId, new UsnDownloadMonitor()
            {
                OperationId = operationId,
                DatabaseItemCloudId = databaseItemCloudId,
                Destination = destination,
                FileName = fileName,
                StartedDate = DateTime.Now,
                TotalLength = TotalLength,
                TotalPartCount = TotalPartCount,
                Status = UsnDownloadStatus.Pending
            });
        }

        /// <summary>
        /// The first progress update moves Pending to InProgress; an unknown operation id is
        /// ignored.
        /// </summary>
        private void SetMonitor(string operationId, long bytesWritten)
        {
            DownloadMonitors.TryGetValue(operationId, out var monitor);
            if (monitor is not null)
            {
                monitor.TotalBytesWritten = bytesWritten;
                if (monitor.Status == UsnDownloadStatus.Pending)
                {
                    monitor.Status = UsnDownloadStatus.InProgress;
                }
            }
        }

        private void EndMonitor(string operationId, UsnDownloadStatus status, string errorMessage = null)
        {
            DownloadMonitors.TryGetValue(operationId, out var monitor);
            if (monitor is not null)
            {
                // For example, if the last poll saw 90 of 100 bytes, a Success sets the written
                // count to 100; an unknown length of zero is left as it is.
                if (status == UsnDownloadStatus.Success && monitor.TotalLength > 0 && monitor.TotalLength != monitor.TotalBytesWritten)
                {
                    monitor.TotalBytesWritten = monitor.TotalLength;
                }

                monitor.EndDate = DateTime.Now;
                monitor.Status = status;
                // Passing no message clears any earlier one, so only Error outcomes carry text.
                monitor.ErrorMessage = errorMessage;
            }
        }

        public IEnumerable<UsnDownloadMonitor> GetUsnDownloads()
        {
            try
            {
                // The list is built before the pruning below, so pruning never changes what is
                // returned.
                var result = DownloadMonitors.Values.OrderByDescending(x => x.StartedDate).Take(50).ToList().AsEnumerable();

                foreach (var kvp in DownloadMonitors)
                {
                    // Only monitors outside the 50 newest are candidates, and running ones among
                    // them are kept whatever their age.
                    if (!result.Any(op => op.OperationId == kvp.Value.OperationId))
                    {
                        if (kvp.Value.EndDate.HasValue)
                        {
                            // Measured with local time, matching the DateTime.Now stored in
                            // EndDate.
                            var timeSinceEnd = (DateTime.Now - kvp.Value.EndDate.Value).TotalMinutes;
                            if (timeSinceEnd >= 1)
                            {
                                DownloadMonitors.TryRemove(kvp.Key, out _);
                            }
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level only and the caller gets an empty sequence.
                Logger.LogDebug(ex.Message);
                Logger.LogDebug(ex.ToString());
            }
            return Enumerable.Empty<UsnDownloadMonitor>();
        }
    }
}
