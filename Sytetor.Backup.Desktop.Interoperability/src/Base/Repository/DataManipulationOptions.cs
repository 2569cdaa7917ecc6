using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Repository;

/// <summary>
/// PropertiesToIgnore defaults to null rather than an empty list, so readers must handle null as
/// meaning no names given.
/// </summary>
public class DataManipulationOptions : DataAccessOptions
{
    /// <summary>
    /// Make changes to the entities referenced deep down in your entitiy hierarchies (entity property referenced entities)
    /// </summary>
    public bool UpdateReferencedEntities { get; set; }
    /// <summary>
    /// Sets whether changes will be saved after the operation    
    /// </summary>
    public bool SaveChanges { get; set; }
    /// <summary>
    /// Sets the properties to be ignored in CUD operations 
    /// </summary>
    public IEnumerable<string> PropertiesToIgnore { get; set; } = null;
    /// <summary>
    /// Set the IgnoredAttribute enables or disableds as the operation default
    /// </summary>
    public bool DefaultPropertyIgnoranceEnabled { get; set; }
}
