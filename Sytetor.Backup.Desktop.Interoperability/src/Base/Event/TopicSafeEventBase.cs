using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Event
{
    /// <summary>
    /// A type-safe base class for application events that enforces enum usage for event topics,
    /// ensuring better maintainability and refactoring safety across the codebase.
    /// </summary>
    public abstract class TopicSafeEventBase<TTopicEnumeration> : EventBase
        where TTopicEnumeration : Enum
    {
        /// <summary>
        /// Topic is this value's enum member name, so renaming a member changes the topic string. A
        /// value with no named member yields its number, such as "7".
        /// </summary>
        protected abstract TTopicEnumeration TopicKeyInternal { get; }

        /// <summary>
        /// Gets the unique topic name for the event, automatically converted from the enumeration value.
        /// </summary>
        public override string Topic => TopicKeyInternal.ToString();
    }
}
