/*
 * Downloads the numbered parts of an operation through IUsnStreamApiClient with several concurrent
 * workers and writes them to an output stream strictly in part order. The constructor starts the
 * workers at once. Each worker claims the next part id, downloads it with retries, buffers it, and
 * then flushes every consecutive part starting from the next expected id. A semaphore caps how
 * many parts are held between download and write. When all workers end, leftover buffers go back
 * to the shared ArrayPool, finishEvent is set, and errorException and totalWrittenBytesSoFar
 * report the outcome.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class UsnPartDownloader
    {
        private readonly IUsnStreamApiClient usnStreamApiClient;
        private readonly Stream outputStream;
        /// <summary>
        /// Allows 25 parts to be claimed but not yet written; a slot is taken before each download
        /// and given back only when some part is written or a worker fails.
        /// </summary>
        private readonly SemaphoreSlim _memoryLimiter;

        private readonly string operationId;
        private readonly int totalPart;
        /// <summary>
        /// Next part id to claim, advanced atomically so that no two workers download the same
        /// part.
        /// </summary>
        private volatile int currentPart;
        private readonly Dictionary<int, (byte[] Data, int DataLength)> downloadedParts = new Dictionary<int, (byte[] Data, int DataLength)>();
        /// <summary>
        /// Id of the next part that must be written; parts that arrive ahead of it wait in
        /// downloadedParts.
        /// </summary>
        private volatile int latestWrittenPartId;
        private readonly CancellationToken cancellationToken;

        public readonly ManualResetEventSlim finishEvent = new ManualResetEventSlim(false);
        public long totalWrittenBytesSoFar = 0;
        public Exception? errorException = null;

        public UsnPartDownloader(IUsnStreamApiClient _usnStreamApiClient, Stream _outputStream, string _operationId, int _totalPart, CancellationToken _cancellationToken)
        {
            outputStream = _outputStream;
            usnStreamApiClient = _usnStreamApiClient;
            _memoryLimiter = new SemaphoreSlim(25);
            operationId = _operationId;
            totalPart = _totalPart;
            cancellationToken = _cancellationToken;

            // Worker count is half the processors, clamped to 1..8 and then to totalPart.
            // Examples: 12 processors give 6 workers, 20 give 8, and 6 processors with 2 parts
            // give 2. With totalPart 0 no workers start and finishEvent is set at once.
            int workerCount = Environment.ProcessorCount / 2;
            if (workerCount <= 0)
                workerCount = 1;

            if (workerCount >= 8)
                workerCount = 8;

            if (workerCount > totalPart)
                workerCount = totalPart;

            Task.WhenAll(Enumerable.Range(0, workerCount).Select(_ => Task.Run(WorkThread)))
                .ContinueWith(_ =>
                {
                    // Any parts still buffered here were never written, for example after an error
                    // or cancellation; their buffers are returned before finishEvent is signalled.
                    foreach (var db in downloadedParts)
                    {
                        ArrayPool<byte>.Shared.Return(db.Value.Data);
                    }
                    finishEvent.Set();
                });
        }


        public async Task WorkThread()
        {
            while (errorException == null && !cancellationToken.IsCancellationRequested)
            {
                // Increment returns the new value, so subtracting one yields claim ids 0, 1, 2, …;
                // once an id reaches totalPart the worker stops.
                int currentPartId = Interlocked.Increment(ref currentPart) - 1;

                if (currentPartId >= totalPart || cancellationToken.IsCancellationRequested)
                    break;


                // This wait is outside the try block, so cancellation here ends the worker without
                // releasing a slot it never acquired.
                await _memoryLimiter.WaitAsync(cancellationToken);

                try
                {
                    byte[]? data = null;
                    int dataLen = 0;
                    Exception? retryDownloadLocalError = null;
                    // Up to five attempts. The delay after failure i is (int)Math.Exp(i) * 20 ms,
                    // which gives 20, 40, 140, 400 and 1080 ms; the delay also runs after the
                    // fifth failure.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            var datatuple = await usnStreamApiClient.DownloadPartAsync(operationId, currentPartId);
                            data = datatuple.Data;
                            dataLen = datatuple.DataLength;
                            retryDownloadLocalError = null;
                            break;
                        }
                        catch (Exception ex)
                        {
                            // The first failure is kept as the reported error, and a later
                            // successful attempt clears it.
                            if (retryDownloadLocalError == null)
                                retryDownloadLocalError = ex;

                            await Task.Delay((int)Math.Exp(i) * 20, cancellationToken);
                        }
                    }

                    if (retryDownloadLocalError != null)
                    {
                        if (errorException == null)
                            errorException = retryDownloadLocalError;

                        // This throw is caught by the outer handler below, which releases the
                        // semaphore slot and ends the worker.
                        throw retryDownloadLocalError;
                    }

                    // The lock serialises both the dictionary and the stream writes. Example: if
                    // part 2 arrives first it waits; part 0 is written when it arrives; once part
                    // 1 arrives, parts 1 and 2 are written together.
                    lock (downloadedParts)
                    {
                        downloadedParts[currentPartId] = (data!, dataLen);
                        while (true)
                        {
                            if (!downloadedParts.TryGetValue(latestWrittenPartId, out var dbItem))
                                break;

                            if (cancellationToken.IsCancellationRequested)
                                break;

                            outputStream.Write(dbItem.Data, 0, dbItem.DataLength);
                            downloadedParts.Remove(latestWrittenPartId);

                            // The byte total is updated atomically because other threads may read
                            // this public 64-bit field while workers write.
                            Interlocked.Add(ref totalWrittenBytesSoFar, dbItem.DataLength);

                            Interlocked.Increment(ref latestWrittenPartId);
                            ArrayPool<byte>.Shared.Return(dbItem.Data);
                            // Each written part frees one slot, which lets a waiting worker start
                            // its next download.
                            _memoryLimiter.Release();
                        }
                    }
                }
                catch (Exception generalEx)
                {
                    // Only the first error is kept. Setting it also stops the other workers from
                    // claiming new parts, because their loop condition checks errorException.
                    if (errorException == null)
                        errorException = generalEx;

                    _memoryLimiter.Release();
                    break;
                }
            }
        }
    }
}
