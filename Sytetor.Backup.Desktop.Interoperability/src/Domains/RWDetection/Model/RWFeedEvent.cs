/*
 * Dispatcher event that carries a path and whether that path was deleted.
 */
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model
{
    public class RWFeedEvent : EventBase
    {
        public string Path { get; set; }

        public bool IsDeleted { get; set; }
    }
}
