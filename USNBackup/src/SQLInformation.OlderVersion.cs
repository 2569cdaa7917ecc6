/*
 * Copies the instance name, the component name (exposed as DatabaseName) and the related file list
 * of a BraleLix.SQLInformation into read-only properties.
 */
using System.Collections.Generic;

namespace USNBackup
{
    public class SQLInformation
    {
        public string InstanceName { get; }
        public string DatabaseName { get; }
        public List<string> RelatedFiles { get; }

        public SQLInformation(BraleLix.SQLInformation clrItem)
        {
            InstanceName = clrItem.instanceName;
            DatabaseName = clrItem.componentName;
            RelatedFiles = clrItem.relatedFiles;
        }
    }
}
