/*
 * Abstract base that gives transfer objects an Id of the chosen key type.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Models;

public abstract class BaseDto<TKey> : IDto<TKey>
{
    public TKey Id { get; set; }
}
