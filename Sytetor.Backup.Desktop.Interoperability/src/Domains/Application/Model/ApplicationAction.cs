/*
 * Lists the four control actions for the application: run, stop, pause and resume.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum ApplicationAction
{
  Run,
  Stop,
  Pause,
  Resume
}
