/*
 * Models an email backup schedule for one installation, holding an interval in hours and an
 * enabled flag. LastRunAt, NextRunAt and UpdatedAt are nullable, so each may be absent.
 */
using System;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup
{
    public class EmailBackupSchedule
    {
        public long Id { get; set; }
        public string Uuid { get; set; }
        public long InstallationId { get; set; }
        public int IntervalHours { get; set; }
        public DateTime? LastRunAt { get; set; }
        public DateTime? NextRunAt { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
