// Stand-in for the extension search of the native imaging engine's managed wrapper (GarvaNo),
// which reads a volume's master file table; the wrapper's own sources are left out of the build
// and hold no such search. Only the members 023's NarExtentionSearch.cs calls: it walks the
// folder (or the volume's root) with the file-system API and reports the files, and with
// includeDirectories the folders, whose extension is in the list (all of them for a null list).
namespace GarvaNo
{
    public class BG_CLR_Date
    {
        public ushort year;
        public ushort month;
        public ushort day;
        public ushort hour;
        public ushort minute;
        public ushort second;
        public ushort millisecond;
    }

    public class FSExtensionSearchFile
    {
        public string name;
        public UInt64 size;
        public UInt64 non_recursive_child_count;
        public bool is_directory;
        public bool is_compressed;
        public bool is_hidden;
        public bool is_encrypted;
        public BG_CLR_Date creation_date;
        public BG_CLR_Date modification_date;
    }

    public class FSExtensionSearchResult
    {
        public List<FSExtensionSearchFile> files = new();
        public bool error;
        public string error_description;
    }

    public partial class General
    {
        private static string _logPath;

        public static void NarInitializeLibrary(string logPath)
        {
            _logPath = logPath;
        }

        public static FSExtensionSearchResult SearchExtensionsInVolume(sbyte volumeLetter, List<string> extensions, string pathToLimitSearch, bool includeDirectories)
        {
            var result = new FSExtensionSearchResult();
            var root = pathToLimitSearch ?? $"{(char)volumeLetter}:{Path.DirectorySeparatorChar}";
            try
            {
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
                foreach (var path in Directory.EnumerateFileSystemEntries(root, "*", options))
                {
                    var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
                    var isDirectory = info is DirectoryInfo;
                    if (isDirectory && !includeDirectories)
                        continue;
                    if (extensions is not null && !extensions.Any(extension => string.Equals(extension, info.Extension, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    result.files.Add(new FSExtensionSearchFile
                    {
                        name = info.FullName,
                        size = isDirectory ? 0 : (UInt64)((FileInfo)info).Length,
                        non_recursive_child_count = isDirectory ? (UInt64)Directory.EnumerateFileSystemEntries(path).LongCount() : 0,
                        is_directory = isDirectory,
                        is_compressed = info.Attributes.HasFlag(FileAttributes.Compressed),
                        is_hidden = info.Attributes.HasFlag(FileAttributes.Hidden),
                        is_encrypted = info.Attributes.HasFlag(FileAttributes.Encrypted),
                        creation_date = ToDate(info.CreationTime),
                        modification_date = ToDate(info.LastWriteTime)
                    });
                }
            }
            catch (Exception exception)
            {
                result.error = true;
                result.error_description = exception.Message;
            }

            return result;
        }

        private static BG_CLR_Date ToDate(DateTime time) => new()
        {
            year = (ushort)time.Year, month = (ushort)time.Month, day = (ushort)time.Day, hour = (ushort)time.Hour,
            minute = (ushort)time.Minute, second = (ushort)time.Second, millisecond = (ushort)time.Millisecond
        };
    }
}
