/*
 * Carries one configuration key and value as strings, plus a validity flag and a description, all
 * freely settable.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Configuration;

public class ConfigurationItem
{
    public string Key { get; set; }
    public string Value { get; set; }
    public bool IsValid { get; set; }
    public string Description { get; set; }
}
