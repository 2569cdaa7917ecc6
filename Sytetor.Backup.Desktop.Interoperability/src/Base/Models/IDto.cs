using System.ComponentModel.DataAnnotations;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Models;

/// <summary>
/// The key is read-only through this interface, so it is fixed once the DTO has been built.
/// </summary>
public interface IDto<out TKey>
{
    /// <summary>
    /// Gets the ID of the entity.
    /// </summary>
    [Key] // Redundancy
    public TKey Id { get; }
}
