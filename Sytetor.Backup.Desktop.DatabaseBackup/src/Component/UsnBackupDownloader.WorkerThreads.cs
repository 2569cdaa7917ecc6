/*
 * Downloads a multi-part USN stream for one operation into a local file. The part indices are
 * split round-robin across a bounded set of UsnPartDownloader workers, and the data is written
 * back in part order. DownloadAsync creates the file and registers a progress monitor keyed by
 * operation id. It then pulls each part from the worker that owns it, adds its length to the
 * monitor, asks the API client to terminate the download, and stamps the monitor's end date.
 * GetUsnDownloads returns the 50 most recently started monitors and prunes finished ones outside
 * that set.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using System.Collections.Concurrent;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class UsnBackupDownloader : ComponentBase<IDatabaseBackupContext>, IUsnBackupDownloader
    {
        private readonly IUsnStreamApiClient _usnStreamApiClient;
        public int TotalPartCount = 0;
        public int ErrorOccuredTerminatePlease = 0;

        /// <summary>
        /// Entries stay here after a download ends; only GetUsnDownloads removes them.
        /// </summary>
        private ConcurrentDictionary<string, UsnDownloadMonitor>
                DownloadMonitors = new ConcurrentDictionary<string, UsnDownloadMonitor>();

        public UsnBackupDownloader(ILifetimeScope scope, IUsnStreamApiClient usnStreamApiClient) : base(scope)
        {
            _usnStreamApiClient = usnStreamApiClient;
        }

        public long TotalLength { get; set; }

        public async Task<bool> DownloadAsync(string operationId, int totalPart, string downloadPath, long totalLength, string fileName)
        {
            Logger.LogDebug("Download Started To Path : {DownloadPath} , Operation Id is : {OperationId}, Total Part Count : {TotalPart}", downloadPath, operationId, totalPart);

            // FileMode.Create truncates any existing file at downloadPath.
            FileStream Stream = new(downloadPath, FileMode.Create, FileAccess.Write);

            Logger.LogDebug("Stream is created");

            // These must be set before AddMonitor, which copies both into the new monitor, and
            // every call overwrites them.
            TotalPartCount = totalPart;
            TotalLength = totalLength;

            AddMonitor(operationId, downloadPath, fileName);

            // Worker count is half the processors, clamped to 1..8, then to the part count. For
            // example, 12 cores and 4 parts gives 6, then 4. With zero parts it becomes 0, no
            // worker is created and an empty file results.
            int tasks = Environment.ProcessorCount / 2;
            if (tasks <= 0)
                tasks = 1;

            if (tasks >= 8)
                tasks = 8;

            if (tasks > TotalPartCount)
                tasks = TotalPartCount;

            List<List<int>> taskedParts = new();

            for (int i = 0; i < tasks; i++)
                taskedParts.Add(new List<int>());

            // Round-robin: with 3 workers, worker 0 gets parts 0, 3, 6 and worker 1 gets 1, 4, 7.
            for (int i = 0; i < TotalPartCount; i++)
                taskedParts[i % tasks].Add(i);

            List<UsnPartDownloader> partDownloaders = new List<UsnPartDownloader>();
            for (int i = 0; i < tasks; i++)
                partDownloaders.Add(new UsnPartDownloader(partIdsRelatedToThisDownloader: taskedParts[i], _usnStreamApiClient, _operationId: operationId));

            bool partFailed = false;

            // The same modulo picks the worker that owns part i, so parts are written in index
            // order.
            for (int i = 0; i < TotalPartCount; i++)
            {
                try
                {
                    byte[] bytes = partDownloaders[i % tasks].ConsumeData();

                    Stream.Write(bytes, 0, bytes.Length);

                    SetMonitor(operationId, bytes);
                }
                catch (Exception ex)
                {
                    // A failed part is logged and skipped while later parts are still written, so
                    // the file is short and the result is false.
                    Logger.LogDebug(ex.ToString());
                    partFailed = true;
                }
            }

            Logger.LogDebug("Terminate Called");

            // Termination is requested whether or not any part failed.
            await _usnStreamApiClient.DownloadTerminateAsync(operationId, CancellationToken.None);

            Logger.LogDebug("Download Finish");

            Stream.Close();

            EndMonitor(operationId);

            return !partFailed && File.Exists(downloadPath);
        }

        #region Monitors

        private void AddMonitor(string operationId, string destination, string fileName)
        {
            // TryAdd ignores a duplicate operation id, so the earlier monitor is kept and receives
            // the new download's byte counts.
            DownloadMonitors.TryAdd(operationId, new UsnDownloadMonitor
            {
                OperationId = operationId,
                Destination = destination,
                FileName = fileName,
                StartedDate = DateTime.Now,
                TotalLength = TotalLength,
                TotalPartCount = TotalPartCount
            });
        }

        private void SetMonitor(string operationId, byte[] data)
        {
            // Unknown operation ids are ignored.
            DownloadMonitors.TryGetValue(operationId, out UsnDownloadMonitor? value);
            if (value != null)
            {
                value.TotalBytesWritten += data.Length;
            }
        }

        private void EndMonitor(string operationId)
        {
            DownloadMonitors.TryGetValue(operationId, out UsnDownloadMonitor? value);
            if (value != null)
            {
                value.EndDate = DateTime.Now;
            }
        }

        public IEnumerable<UsnDownloadMonitor> GetUsnDownloads()
        {
            try
            {
                // ToList snapshots the top 50 so the removals below cannot change the returned
                // set.
                IEnumerable<UsnDownloadMonitor> values = DownloadMonitors.Values.OrderByDescending(x => x.StartedDate).Take(50).ToList().AsEnumerable();

                foreach (var kvp in DownloadMonitors)
                {
                    if (!values.Any(op => op.OperationId == kvp.Value.OperationId))
                    {
                        // Monitors outside the top 50 are removed only once they have an end date;
                        // unfinished ones are kept.
                        if (kvp.Value.EndDate.HasValue)
                        {
                            DownloadMonitors.TryRemove(kvp.Key, out UsnDownloadMonitor? _);
                        }
                    }
                }

                return values;
            }
            catch (Exception ex)
            {
                // Any exception yields an empty sequence instead of propagating.
                Logger.LogDebug(ex.Message);
                Logger.LogDebug(ex.ToString());
                return Enumerable.Empty<UsnDownloadMonitor>();
            }
        }

        #endregion Monitors
    }
}
