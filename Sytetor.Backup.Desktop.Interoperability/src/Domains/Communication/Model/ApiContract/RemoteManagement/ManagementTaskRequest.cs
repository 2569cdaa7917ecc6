/*
 * A remote management request that pairs a subject with an action and an open set of named
 * parameters. It is stamped with a request date when created.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement
{
    public class ManagementTaskRequest
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Uses local time at construction, not UTC, unless a caller overwrites it.
        /// </summary>
        public DateTime RequestDate { get; set; } = DateTime.Now;
        public ManagementTaskSubject TaskSubject { get; set; }
        public ManagementTaskAction TaskAction { get; set; }
        public Dictionary<string, object> Parameters { get; set; }

        public override string ToString()
        {
            // Wraps action, subject and id in single quotes, with the id in parentheses, for use
            // in log text.
            return $"'{TaskAction} {TaskSubject} ({Id})'";
        }
    }
}
