using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using System;
using System.IO;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS
{
    /// <summary>
    /// Dummy implementation of VSS helper for non-Windows platforms or when VSS is unavailable.
    /// Provides standard file access without snapshot capabilities.
    /// </summary>
    public class DummyVssHelper : IVSSHelper
    {
        /// <summary>
        /// Both are stateless, so one instance of each serves every call.
        /// </summary>
        private readonly DummyVssSessionFactory _sessionFactory = new();
        private readonly DummyVssSessionManager _sessionManager = new();

        public IVssSessionFactory SessionFactory => _sessionFactory;
        public IVssSessionManager SessionManager => _sessionManager;

        /// <summary>
        /// Opens a file with standard file system access (no VSS).
        /// </summary>
        public Stream OpenFile(string path)
        {
            // FileShare.Read makes the open fail while another handle has the file open for
            // writing.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Opens a file from shared session (no-op for dummy implementation).
        /// </summary>
        public Stream OpenFileFromSharedSession(string path)
        {
            // There is no shared session here, so this reads the live file exactly like OpenFile.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Opens a file with snapshot access using SnapshotStream (which falls back to standard access).
        /// </summary>
        public Stream OpenFileAsSnapshot(string path, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read)
        {
            // Unlike the two methods above, access and sharing are chosen by the caller.
            return new SnapshotStream(path, access, share);
        }
    }

    /// <summary>
    /// Dummy VSS session factory that returns unavailable.
    /// </summary>
    public class DummyVssSessionFactory : IVssSessionFactory
    {
        /// <summary>
        /// Always false, so callers can skip snapshot setup.
        /// </summary>
        public bool IsVssAvailable => false;

        public IVssSession CreateSession(string volumeName)
        {
            // volumeName is ignored, and every call returns a new session.
            return new DummyVssSession();
        }
    }

    /// <summary>
    /// Dummy VSS session that returns the original path without snapshot.
    /// </summary>
    public class DummyVssSession : IVssSession
    {
        public string GetSnapshotPath(string localPath)
        {
            // Identity mapping: reads go to the live file, not a point-in-time copy.
            return localPath;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Dummy VSS session manager that returns the original path without snapshot.
    /// </summary>
    public class DummyVssSessionManager : IVssSessionManager
    {
        /// <summary>
        /// Sessions are not tracked, so HasActiveSession stays false even after this call.
        /// </summary>
        public IVssSession AcquireSession(string volumeName)
        {
            return new DummyVssSession();
        }

        public void ReleaseSession(string volumeName)
        {
            // No-op for dummy implementation
        }

        public void ScheduleReleaseAllSessions(TimeSpan? delay = null)
        {
            // No-op for dummy implementation
        }

        public void ReleaseAllSessionsNow()
        {
            // No-op for dummy implementation
        }

        public bool HasActiveSession(string volumeName)
        {
            return false;
        }

        public string TryGetSnapshotPath(string localPath)
        {
            return localPath;
        }

        public void Dispose()
        {
        }
    }
}
