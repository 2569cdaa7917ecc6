/*
 * Downloads a fixed list of parts for one operation on a dedicated thread, keeping at most one
 * part ahead of the consumer. Two auto-reset events form a handshake: wake_signal lets the worker
 * fetch the next part, and download_signal tells ConsumeData that data holds it. Each ConsumeData
 * call returns the next part in list order and releases the worker for the following one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class UsnPartDownloader
    {
        readonly IUsnStreamApiClient usnStreamApiClient;
        List<int> partsToDownload;
        Thread thread;
        AutoResetEvent download_signal = new AutoResetEvent(false);
        AutoResetEvent wake_signal = new AutoResetEvent(false);
        volatile bool TerminateFlag = false;
        volatile bool DownloadFailed = false;

        public byte[] data;
        string operationId;

        public UsnPartDownloader(List<int> partIdsRelatedToThisDownloader, IUsnStreamApiClient _usnStreamApiClient, string _operationId)
        {
            this.partsToDownload = partIdsRelatedToThisDownloader;
            this.usnStreamApiClient = _usnStreamApiClient;
            this.thread = new Thread(() =>
            {
                this.WorkThread();
            });
            this.thread.Start();
            this.operationId = _operationId;
            // operationId is assigned before this signal is set. The already started thread waits
            // on this signal first, so it never reads operationId unset.
            this.wake_signal.Set();
        }

        public void WorkThread()
        {
            foreach (var part in this.partsToDownload)
            {
                // Blocks until the constructor or the previous ConsumeData releases it, so a new
                // download never overwrites data that has not yet been copied.
                this.wake_signal.WaitOne();

                if (this.TerminateFlag == true)
                    return;

                var task = this.usnStreamApiClient.DownloadPartAsync(this.operationId, part);

                // Blocks this dedicated thread until the part arrives. A failed download ends the
                // worker and wakes ConsumeData, which then throws for this and every later part.
                try
                {
                    task.Wait();
                }
                catch (AggregateException)
                {
                    this.DownloadFailed = true;
                    this.download_signal.Set();
                    return;
                }

                this.data = task.Result;

                this.download_signal.Set();
            }
        }

        public byte[] ConsumeData()
        {
            // Once a failure is flagged the wait is skipped, so later calls throw at once instead
            // of blocking.
            if (!this.DownloadFailed)
                this.download_signal.WaitOne();

            if (this.DownloadFailed)
                throw new InvalidOperationException("Part download failed!");

            // The copy is made before wake_signal is set, so the returned array stays intact when
            // the worker writes the next part into data.
            var copyOfData = new byte[this.data.Length];
            this.data.CopyTo(copyOfData, 0);

            this.wake_signal.Set();

            return copyOfData;
        }
    }
}
