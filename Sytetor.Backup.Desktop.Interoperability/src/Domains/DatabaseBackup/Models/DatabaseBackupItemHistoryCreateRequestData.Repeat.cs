/*
 * One history entry for a database backup item run: start time, duration in whole seconds as a
 * long, length, a Lookup status, a double progress and an optional message.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

#nullable enable

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupItemHistoryCreateRequestData
{
    public long DatabaseBackupItemId { get; set; }
    public DateTime StartTime { get; set; }
    public long DurationInSeconds { get; set; }
    public long Length { get; set; }
    public Lookup StatusType { get; set; }
    public double Progress { get; set; }
    public string? Message { get; set; }
}
