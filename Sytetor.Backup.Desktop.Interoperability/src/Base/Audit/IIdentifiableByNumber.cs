/*
 * Gives an entity a numeric Id marked with the data-annotations [Key] attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{
    public interface IIdentifiableByNumber
    {
        [Key]
        public long Id { get; }
    }

}
