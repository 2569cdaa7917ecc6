using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.EventDispatcher
{
    /// <summary>
    /// Interface for a Event object
    /// </summary>
    public interface IEvent : IMessage
    {
        /// <summary>
        /// Implementations return a copy of the event rather than the same instance.
        /// </summary>
        IEvent Clone();
    }
}
