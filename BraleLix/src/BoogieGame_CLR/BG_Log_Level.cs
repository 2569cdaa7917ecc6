namespace BoogieGame_CLR
{
    /// <summary>
    /// Levels for the C++/CLR logging system, for filtering messages by severity
    /// </summary>
    public enum BG_Log_Level
    {
        /// <summary>
        /// Lowest-level messages, intended for detailed debugging
        /// </summary>
        Debug,

        /// <summary>
        /// General information, indicating important startup/state changes during program operation
        /// </summary>
        Info,

        /// <summary>
        /// Indicates something is wrong, but recoverable
        /// </summary>
        Warning,

        /// <summary>
        /// Unrecoverable error, indicates the program should exit
        /// </summary>
        Error,
    }
}
