/*
 * Dispatcher event that carries a file extension with the detection it reports.
 */
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model
{
    public class RWDetectedEvent : EventBase
    {
        public string Extension { get; set; }
    }
}
