/*
 * Carries the metadata path and success flag from a BraleLix.TerminateBackupResult as read-only
 * properties.
 */
namespace USNBackup
{
    public class TerminateBackupResult
    {
        public string MetadataPath { get; }
        public bool Success { get; }

        public TerminateBackupResult(BraleLix.TerminateBackupResult clr)
        {
            MetadataPath = clr.metadata_path;
            Success = clr.success;
        }
    }
}
