/*
 * Gives each entity deriving from it an Id property of the chosen key type, mapped as its primary
 * key and first column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

public abstract class BaseEntity<TKey> : IEntity<TKey>
{
    [Key]
    [Column(Order = 0)]
    public TKey Id { get; set; }
}
