/*
 * Entity keyed by long that stores one setting as string Key and string Value, with a DataType
 * string beside them.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

public class Configuration : BaseEntity<long>
{
    public string Key { get; set; }
    public string Value { get; set; }
    public string DataType { get; set; }
}
