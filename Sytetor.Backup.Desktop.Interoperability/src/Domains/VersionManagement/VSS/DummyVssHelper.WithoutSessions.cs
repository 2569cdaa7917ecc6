using System.IO;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS
{
    /// <summary>
    /// This VSS Helper does not do anything but acts like a VSS Helper.
    /// THIS HELPER SHOULD ONLY BE USED ON NON-WINDOWS ENVIRONMENTS.
    /// THIS HELPER SHOULD NOT BE USED ON WINDOWS ENVIRONMENTS!
    /// </summary>
    public class DummyVssHelper : IVSSHelper
    {
        /// <summary>
        /// This VSS Helper does not do anything but acts like a VSS Helper.
        /// THIS HELPER SHOULD ONLY BE USED ON NON-WINDOWS ENVIRONMENTS.
        /// THIS HELPER SHOULD NOT BE USED ON WINDOWS ENVIRONMENTS!
        /// </summary>
        public Stream OpenFile(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }
}
