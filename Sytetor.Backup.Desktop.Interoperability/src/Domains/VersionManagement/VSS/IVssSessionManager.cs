namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS
{
    /// <summary>
    /// Keeps shared shadow-copy sessions per volume, so many files of one backup run read from one
    /// snapshot.
    /// </summary>
    public interface IVssSessionManager : IDisposable
    {
        /// <summary>
        /// Opens the shared session of the volume, or returns the one already open.
        /// </summary>
        IVssSession AcquireSession(string volumeName);

        /// <summary>
        /// Releases every session after the delay, so a following run can still use them.
        /// </summary>
        void ScheduleReleaseAllSessions(TimeSpan? delay = null);

        void ReleaseAllSessionsNow();
    }
}
