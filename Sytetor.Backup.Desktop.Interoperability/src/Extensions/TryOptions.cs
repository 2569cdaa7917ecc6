using System;
using System.Threading;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    /// <summary>
    /// All values default to zero, which means a single attempt with no retries and no delay.
    /// </summary>
    public class TryOptions
    {
        /// <summary>
        /// Number of retries after the first attempt.
        /// </summary>
        public uint RetryCount { get; set; }

        /// <summary>
        /// Interval of retries if some issues have been hit
        /// </summary>
        public TimeSpan RetryInterval { get; set; }

        /// <summary>
        /// Parameter 1: Captured exception
        /// Parameter 2: Attempt number. First round is 0.
        /// </summary>
        public Action<Exception, int> ExceptionHandler { get; set; }
        /// <summary>
        /// Checked only before each attempt. It does not interrupt a running call or a retry delay.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }
    }
}
