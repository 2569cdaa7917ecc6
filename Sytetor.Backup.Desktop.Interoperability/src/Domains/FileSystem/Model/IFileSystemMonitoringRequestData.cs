using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

public interface IFileSystemMonitoringRequestData
{
    /// <summary>
    /// The path whose monitoring is requested.
    /// </summary>
    FileSystemEntryReference Subject { get; }

    /// <summary>
    /// Non-nullable here, while the factory accepts null for it.
    /// </summary>
    bool WatchSubDirectories { get; }

    /// <summary>
    /// Gets the change types to watch
    /// </summary>
    FileSystemChangeTypes ChangeTypesOfInterest { get; }

    /// <summary>
    /// Gets whether change merging is enabled or not.
    /// Consecutive related changes such as attribute change and content change in a short time, will be merged into one change.
    /// </summary>
    bool ConsecutiveChangeMergingEnabled { get; }

    /// <summary>
    /// Gets the <see cref="TimeSpan">time period</see> during which consecutive changes of a file are treated as a single change operation.
    /// </summary>
    TimeSpan ConsecutiveChangeInterval { get; }

    /// <summary>
    /// A filter that holds the patterns which bears names to be included or excluded.
    /// </summary>
    INameFilter NameFilter { get; }

    /// <summary>
    /// A filter that holds the patterns which bears file extensions to be included or excluded.
    /// </summary>
    IExtensionFilter ExtensionFilter { get; }

    /// <summary>
    /// A filter that holds the patterns which bears paths to be included or excluded.
    /// </summary>
    IPathFilter PathFilter { get; }

    /// <summary>
    /// A filter that holds the patterns which bears  of file size ranges to be included or excluded.
    /// </summary>
    ISizeFilter SizeFilter { get; }
}
