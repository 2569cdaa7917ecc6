/*
 * Holds the metadata path and success flag returned when a SQL backup stream is terminated
 * successfully.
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
