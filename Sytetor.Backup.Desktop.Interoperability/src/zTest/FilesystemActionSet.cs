using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;

namespace Sytetor.Backup.Desktop.Interoperability.zTest
{
    /// <summary>
    /// A list of file-system actions that the debug route fs_test runs in order, RepeatCount more
    /// times after the first run, waiting DelayBetweenRepeats between runs.
    /// </summary>
    public class FilesystemActionSet
    {
        public List<FilesystemAction> Actions { get; set; } = new();
        public int RepeatCount { get; set; }
        public TimeSpan DelayBetweenRepeats { get; set; }
    }

    /// <summary>
    /// One action on a file or folder: Source (or each of SourceList) is created, modified,
    /// renamed or moved to Destination, or deleted. Created and modified files get ContentAmount
    /// random bytes.
    /// </summary>
    public class FilesystemAction
    {
        public FileSystemActionType ActionType { get; set; }
        public FileSystemEntryType EntryType { get; set; }
        public string Source { get; set; }
        public string[] SourceList { get; set; }
        public string Destination { get; set; }
        public int ContentAmount { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Stream ContentGenerated { get; set; }
        public TimeSpan DelayBeforeExecution { get; set; }
        public bool LogAction { get; set; }

        public override string ToString() => $"{ActionType} {EntryType} {Source ?? string.Join(", ", SourceList ?? [])} -> {Destination}";
    }
}
