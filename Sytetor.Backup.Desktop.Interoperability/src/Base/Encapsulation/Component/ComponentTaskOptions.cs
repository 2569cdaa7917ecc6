/*
 * Carries the per-call settings that ExecuteMeasuredTaskAsync reads: naming, reporting and garbage
 * collection, plus thread and priority options that can be set from outside only through
 * SetAsThreaded.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component
{
    public class ComponentTaskOptions
    {
        public string ActivityName { get; set; }
        public ILogger Logger { get; set; }
        public Action<string> OutputWriter { get; set; }
        public Func<string> ActivityDetails { get; set; }
        public bool CollectGarbageOnComplete { get; set; } = true;
        /// <summary>
        /// Settable only through SetAsThreaded or a derived class, so outside callers set threading
        /// and both priorities in one call.
        /// </summary>
        public bool ExecuteInSeparatedThread { get; protected set; }
        public ThreadPriority? ThreadPriority { get; protected set; }
        public ProcessPriorityClass? ProcessPriority { get; protected set; }

        public void SetAsThreaded(ThreadPriority threadPriority = System.Threading.ThreadPriority.Normal, ProcessPriorityClass? processPriority = null)
        {
            ExecuteInSeparatedThread = true;
            ThreadPriority = threadPriority;
            // A null process priority leaves the process priority class unchanged when the task
            // runs.
            ProcessPriority = processPriority;
        }
    }
}
