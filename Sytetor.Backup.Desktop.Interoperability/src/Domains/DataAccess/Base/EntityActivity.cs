/*
 * Fixes the generic activity type to entities keyed by long and to the EntityType enumeration,
 * adding no members of its own.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

public class EntityActivity : Activity<BaseEntity<long>, EntityType>
{
    public EntityActivity()
    {
    }
}
