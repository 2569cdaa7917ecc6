/*
 * Holds a named filter value with its mode and type. SetValue only replaces Value, the same as
 * assigning the property.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Filter;

public class Filter<TFilterValue> : IFilter<TFilterValue>
{
    public string Name { get; set; }
    public FilterMode Mode { get; set; }
    public FilterType Type { get; set; }
    public TFilterValue Value { get; set; }

    public void SetValue(TFilterValue value)
    {
        Value = value;
    }
}
