/*
 * Event base keyed by an enum topic that adds one settable, overridable payload of caller-chosen
 * type.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Event
{
    public abstract class StatefulEventBase<TStateData, TTopicEnumeration> : TopicSafeEventBase<TTopicEnumeration>
    where TTopicEnumeration : Enum
    {
        public virtual TStateData Data { get; set; }
    }
}
