/*
 * Events are messages that can return a copy of themselves as IEvent.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.EventDispatcher
{
    public interface IEvent : IMessage
    {
        IEvent Clone();
    }
}
