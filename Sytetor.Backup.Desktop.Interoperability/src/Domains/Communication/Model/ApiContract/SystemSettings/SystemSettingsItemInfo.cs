/*
 * A system setting: key, string value, type, description, and update and deletion times.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.SystemSettings
{
    public class SystemSettingsItemInfo
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public SettingsItemType Type { get; set; }
        public string Description { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime DeletedAt { get; set; }
    }

}
