/*
 * Exposes a set of topic strings, which can also be looked up by key.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction;

public interface ITopicList
{
    public string[] Topics { get; }
}

public interface ITopicList<in TKey> : ITopicList
{
    public string GetTopic(TKey key);
}
