using System;
using System.IO;
using System.Linq;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;

namespace Sytetor.Backup.Desktop.Windows.ShellExtensions.Example
{
    /// <summary>
    /// Does Explorer's part: creates each overlay handler of the plug-in and asks it, for each path
    /// given on the command line, whether it shows its overlay.
    /// Prints one line per path and handler: path, handler, "yes" or "no".
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var handlers = typeof(SytetorFilesystemEntryIconOverlayBase).Assembly.GetTypes()
                .Where(type => !type.IsAbstract && typeof(SharpIconOverlayHandler).IsAssignableFrom(type))
                .OrderBy(type => type.Name)
                .Select(type => (IShellIconOverlayIdentifier)Activator.CreateInstance(type))
                .ToList();

            foreach (var path in args)
            {
                var attributes = Directory.Exists(path) ? FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL;
                foreach (var handler in handlers)
                {
                    var shows = handler.IsMemberOf(path, attributes) == 0;
                    Console.WriteLine($"{path}\t{handler.GetType().Name}\t{(shows ? "yes" : "no")}");
                }
            }
            return 0;
        }
    }
}
