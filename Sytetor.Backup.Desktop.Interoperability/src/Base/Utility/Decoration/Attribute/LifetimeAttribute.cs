namespace Sytetor.Backup.Desktop.Interoperability.Base.Utility.Decoration.Attribute;

/// <summary>
/// How a component is registered in the container; None: the host registers it itself.
/// </summary>
public enum ScopeLifetime
{
    None
}

[AttributeUsage(AttributeTargets.Class)]
public class LifetimeAttribute : System.Attribute
{
    public ScopeLifetime Register { get; set; }
}
