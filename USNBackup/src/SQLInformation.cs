/*
 * Copies the instance name, the database name (taken from native componentName) and the related
 * file list from a native SQL database description.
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
