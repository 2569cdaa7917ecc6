namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models
{
    /// <summary>
    /// OctoDiff algorithm config object
    /// </summary>
    public class OctoDiffConfig
    {
        /// <summary>
        /// The minimum shift length required to be considered shifted rather than rebased
        /// </summary>
        public long MinShiftLength { get; set; } = 50 * 1_024 * 1_024;

        /// <summary>
        /// If the collection of all added segments is greater than this value of the file size, the algorithm decides to make a rebase instead of delta.
        /// It overrides the shifting option. It means if the new version is quite different than the base version, it makes a new base instead of a delta.
        /// </summary>
        public double RebaseThreshold { get; set; } = 0.5; // 50%

        /// <summary>
        /// Basically if the total length of shifted segments increased to this length, no more shift will be allowed and the process ends. It means if the
        /// changes of the new version in comparison with the previous base is big enough, the new version becomes a Delta with shifts to minimize the delta
        /// block.
        /// </summary>
        public double ShiftThreshold { get; set; } = 0.1; // 10%

        /// <summary>
        /// If the file size is less than this value, it allows shifting for delta without being worry about memory leaks and traffic costs.
        /// This configuration assumes that the data has been stored in the memory.
        /// By default this value is 1 Gigabyte.
        /// </summary>
        public long AlwaysShiftLength { get; set; } = 1_024L * 1_024 * 1_024;

        /// <summary>
        /// If the file size is less than this value, it allows rebasing for delta without being worry about memory leaks and traffic costs.
        /// This configuration assumes that the data will be stored in the memory.
        /// By default this value is 100 Megabyte.
        /// </summary>
        public long AlwaysBaseLength { get; set; } = 100L * 1_024 * 1_024;

        /// <summary>
        /// This property used to reject the shifting in case of a very big file. It means if the size of file is big enough that the shifted block to move is lesser
        /// than this property, it does not allow matching the shifting.
        /// By default this property value is 5 Gigabytes.
        /// </summary>
        public long MinShiftDeltaLengthForBigData { get; set; } = 5L * 1_024 * 1_024 * 1_024;

        /// <summary>
        /// If the size of file is greater than this property, it assumes the delta and shifting functions as a big file that needs to stream with no matter of traffic.
        /// By default this property value is 30 Gigabytes.
        /// </summary>
        public long MinShiftLengthForBigData { get; set; } = 30L * 1_024 * 1_024 * 1_024;
    }
}
