namespace Sytetor.Backup.Desktop.Interoperability.Base.Filter;

/// <summary>
/// Value is read-only as a property but can be changed through SetValue, so a filter can still
/// change after it is created.
/// </summary>
public interface IFilter<TFilterValue>
{
    /// <summary>
    /// Gets the filter name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the <see cref="FilterMode"/>.
    /// </summary>
    public FilterMode Mode { get; }

    /// <summary>
    /// Gets the type of the filter.
    /// </summary>
    public FilterType Type { get; }

    /// <summary>
    /// Gets the filter value.
    /// </summary>
    public TFilterValue Value { get; }
        
    /// <summary>
    /// Sets the filter value
    /// </summary>
    /// <param name="value">Filter value</param>
    public void SetValue(TFilterValue value);
}
