/*
 * Three kinds of scheduler job: direct call, event and service hub.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
public enum SchedulerJobType
{
    DirectCallJob,
    EventJob,
    ServiceHubJob
}
