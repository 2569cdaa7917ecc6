/*
 * Base for events carried as messages: Clone returns a shallow member-wise copy, and SimpleEvent
 * is a concrete event that adds no members.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.EventDispatcher
{
    public abstract class EventBase : Message, IEvent
    {
        public virtual IEvent? Clone() => MemberwiseClone() as IEvent;
    }

    public class SimpleEvent : EventBase
    {

    }
}
