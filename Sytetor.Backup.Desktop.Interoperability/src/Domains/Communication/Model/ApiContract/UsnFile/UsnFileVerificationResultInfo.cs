/*
 * Outcome of verifying a USN file: activated and waiting version counts, missing file names, a
 * status-updated flag and overall success.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnFileVerificationResultInfo
    {
        public int ActivatedVersions { get; set; }
        public int TotalWaitingVersions { get; set; }
        public string[] MissingFiles { get; set; }
        public bool FileStatusUpdated { get; set; }
        public bool Success { get; set; }
    }
}
