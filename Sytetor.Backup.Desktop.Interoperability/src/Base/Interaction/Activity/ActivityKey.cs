/*
 * Identifies an activity by subject id and subject type, with value equality so that keys can
 * index dictionaries or sets.
 */
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

public class ActivityKey<TSubjectId, TSubjectClassification>
{
    public ActivityKey(TSubjectId id, TSubjectClassification type)
    {
        Id = id;
        Type = type;
    }

    public TSubjectId Id { get; }
    public TSubjectClassification Type { get; }

    public override bool Equals(object obj)
    {
        return obj is ActivityKey<TSubjectId, TSubjectClassification> other
               && Id.Equals(other.Id) && Type.Equals(other.Type);
    }

    /// <summary>
    /// This protected overload compares through the default equality comparers. The public Equals
    /// does not call it.
    /// </summary>
    protected bool Equals(ActivityKey<TSubjectId, TSubjectClassification> other)
    {
        return EqualityComparer<TSubjectId>.Default.Equals(Id, other.Id)
               && EqualityComparer<TSubjectClassification>.Default.Equals(Type, other.Type);
    }
    
    /// <summary>
    /// Hashes the same two fields that Equals compares, so equal keys land in the same bucket.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Type);
}
