/*
 * Configures a database backup task from the automation file. Unlike the task DTO, it names the
 * databases to back up as plain strings.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;

public class DatabaseTaskConfig
{
    public long Id { get; set; }
    public string TaskName { get; set; }
    public string TaskDescription { get; set; }
    public string BackupTempDirectory { get; set; }

    public AutomatizationDatabaseConnectionInfoDto DatabaseConnectionInfo
    {
        get;
        set;
    }

    public string[] DatabasesToBackup { get; set; }

    public AutomatizationTaskScheduleInfoDto ScheduleInfo { get; set; }
}
