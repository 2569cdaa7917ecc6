/*
 * Pairs a long entity id with its EntityType as an activity key; the constructor only passes both
 * values to the generic base.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

public class EntityActivityKey : ActivityKey<long, EntityType>
{
    public EntityActivityKey(long id, EntityType type)
        : base(id, type)
    {
    }
}
