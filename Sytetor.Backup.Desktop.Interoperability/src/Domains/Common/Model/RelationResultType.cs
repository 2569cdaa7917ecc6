/*
 * Uses the same values 0 to 3, in the same order, as RelationType.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

public enum RelationResultType
{
    NotInScope = 0,
    ParentInScope = 1,
    SelfInScope = 2,
    ChildInScope = 3
}
