namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models
{
    /// <summary>
    /// Configuration for OctoDiff operations.
    /// </summary>
    public class OctoDiffConfig
    {
        /// <summary>
        /// Minimum file length for shifting (default: 50MB).
        /// </summary>
        public long MinShiftLength { get; set; } = 52428800; // 50MB

        /// <summary>
        /// Rebase threshold ratio (default: 0.5).
        /// </summary>
        public double RebaseThreshold { get; set; } = 0.5;

        /// <summary>
        /// Shift threshold ratio (default: 0.1).
        /// </summary>
        public double ShiftThreshold { get; set; } = 0.1;

        /// <summary>
        /// Always prefer shifting for files larger than this size (default: 1GB).
        /// </summary>
        public long AlwaysShiftLength { get; set; } = 1073741824; // 1GB

        /// <summary>
        /// Always escape shifting for files smaller than this size (default: 100MB).
        /// </summary>
        public long AlwaysBaseLength { get; set; } = 104857600; // 100MB

        /// <summary>
        /// Minimum delta file length for big data optimization (default: 5GB).
        /// </summary>
        public long MinShiftDeltaLengthForBigData { get; set; } = 5368709120; // 5GB

        /// <summary>
        /// Minimum content length for big data optimization (default: 30GB).
        /// </summary>
        public long MinShiftLengthForBigData { get; set; } = 32212254720; // 30GB
    }
}
