/*
 * Holds a set of topic names. The enum-keyed variant fills the set with every name of the key enum
 * and maps a key to its topic by that name.
 */
using System;
using System.Linq;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction;

public class TopicList : ITopicList
{
    public string[] Topics { get; set; } = new string[0];
}

public class TopicList<TKey> : TopicList, ITopicList<TKey> where TKey : Enum
{
    public TopicList()
    {
        Topics = Enum
            .GetValues(typeof(TKey))
            .Cast<TKey>()
            .Select(key => key.ToString())
            .ToArray();
    }

    public virtual string GetTopic(TKey key) => key.ToString();
}
