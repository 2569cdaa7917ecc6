/*
 * Polling settings for the TaskExtensions waits, which preset 250 ms checks and a 5-minute timeout
 * before the caller's configurator adjusts them.
 */
using System;
using System.Threading;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    public class ObjectWatchOptions
    {
        public bool HideExceptions { get; set; }
        public TimeSpan Timeout { get; set; }
        public TimeSpan CheckInterval { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }

    public class ResultWaitingOptions : ObjectWatchOptions
    {
    }
}
