/*
 * Holds one named task parameter; TaskBaseId links it to its TaskBase, and both DataType and Value
 * are stored as strings.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

public class TaskParameter : BaseEntity<long>
{
    public long TaskBaseId { get; set; }
    public string Name { get; set; }
    public string DataType { get; set; }
    public string Value { get; set; }
}
