/*
 * Combinable behavior flags using one bit each; for example, Get | List gives 2 + 4 = 6.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;

[Flags]
public enum BehavioralCharacteristics
{
    Information = 0b0000_0000,
    Execute = 1 << 0,
    Get = 1 << 1,
    List = 1 << 2,
    Search = 1 << 3,
    Create = 1 << 4,
    Update = 1 << 5,
    Delete = 1 << 6,
    Reply = 1 << 7,
}
