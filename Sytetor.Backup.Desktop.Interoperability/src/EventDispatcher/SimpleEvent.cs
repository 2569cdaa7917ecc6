/*
 * Event with no payload beyond what EventBase provides.
 */
namespace Sytetor.Backup.Desktop.Interoperability.EventDispatcher
{
    public class SimpleEvent : EventBase
    {
        public SimpleEvent() { }
    }
}
