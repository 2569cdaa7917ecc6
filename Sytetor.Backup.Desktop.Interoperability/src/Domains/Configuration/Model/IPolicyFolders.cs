using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Represents policy folders
/// </summary>
public interface IPolicyFolders : IConfigurationObject<PolicyFolders>
{
    /// <summary>
    /// Gets list
    /// </summary>
    IEnumerable<Folder> List { get; }
}
