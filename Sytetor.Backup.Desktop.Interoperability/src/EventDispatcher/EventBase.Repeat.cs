using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.EventDispatcher
{
    /// <summary>
    /// Base class for all Event objects
    /// </summary>
    public abstract class EventBase : Message, IEvent
    {
        /// <summary>
        /// Shallow copy. Reference-typed members stay shared between the original and the clone.
        /// </summary>
        public virtual IEvent Clone()
            => this.MemberwiseClone() as IEvent;
    }
}
