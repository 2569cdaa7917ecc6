namespace Sytetor.Backup.Desktop.Interoperability.Base.Event
{
    /// <summary>
    /// Represents a type-safe change event where both the old and new values share the same type.
    /// </summary>
    public abstract class ChangeEventBase<TSubject, TTopicEnumeration> : TopicSafeEventBase<TTopicEnumeration>
        where TTopicEnumeration : Enum
    {
        /// <summary>
        /// The two values are set independently, and nothing here requires them to differ or both
        /// be assigned.
        /// </summary>
        public TSubject OldValue { get; set; }
        public TSubject NewValue { get; set; }
    }
}
