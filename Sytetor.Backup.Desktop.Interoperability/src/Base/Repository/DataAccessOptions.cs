namespace Sytetor.Backup.Desktop.Interoperability.Base.Repository;

/// <summary>
/// All flags default to false, so a new instance asks for none of these behaviours.
/// </summary>
public class DataAccessOptions
{
    /// <summary>
    /// Holds DB connection , after the operation completed
    /// </summary>
    public bool KeepConnectionAlive { get; set; }
    /// <summary>
    /// Triggers entity framworks entity state tracking operations to be executed
    /// </summary>
    public bool TrackEntityState { get; set; }
    /// <summary>
    /// If this is set , connected dbContext instance is used for the operation isolated
    /// </summary>
    public bool UseNewContextInstance { get; set; }
}
