/*
 * Describes an automated run as read from JSON: whether to use the config file, the login, the
 * database backup tasks and the folders. Each property maps to the JSON key named in its
 * attribute.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;

public class AutomatizationActivityConfig
{
    [JsonProperty("runwithAutomatizatiedConfigFile")]
    public bool RunwithAutomatizatiedConfigFile { get; set; }

    [JsonProperty("user")]
    public LoginInfo User { get; set; }
    [JsonProperty("databasebackuptasks")]
    public List<DatabaseTaskConfig> DatabaseBackupTasks { get; set; }
    [JsonProperty("folders")]
    public List<string> Folders { get; set; }
}
