/*
 * Backup mode and frequency; EmailBackupModeName exposes the mode's ToString text, computed on
 * each read.
 */
using System;

#nullable enable

namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;

public class EmailBackupSettings
{
    public EmailBackupMode EmailBackupMode { get; set; }
    public string EmailBackupModeName => EmailBackupMode.ToString();
    public TimeSpan EmailBackupFrequency { get; set; }
}
