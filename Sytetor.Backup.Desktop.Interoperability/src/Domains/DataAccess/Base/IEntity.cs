/*
 * Gives entities a read-only Id marked as the data-annotations key; TKey is covariant.
 */
using System.ComponentModel.DataAnnotations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base
{
    public interface IEntity<out TKey>
    {
        [Key]
        TKey Id { get; }
    }
}
