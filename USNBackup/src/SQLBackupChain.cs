/*
 * Builds a managed view of a native SQL backup chain: the instance name, the database name (taken
 * from the native componentName), the chain guid and one SQLVersion per native version, in native
 * order.
 */
using System.Collections.Generic;

namespace USNBackup
{
    public class SQLBackupChain
    {
        public List<SQLVersion> Versions { get; set; }
        public string DatabaseName { get; set; }

        public string InstanceName { get; set; }

        public string DatabaseBackupGuid { get; set; }

        public SQLBackupChain(BraleLix.SQLBackupChain chain) 
        {
            InstanceName = chain.instanceName;
            DatabaseName = chain.componentName;
            DatabaseBackupGuid = chain.databaseBackupGuid;

            Versions = new List<SQLVersion>();
            Versions.Capacity = chain.Versions.Count;

            foreach (var item in chain.Versions)
            {
                Versions.Add(new SQLVersion(item));
            }
        }
    }
}
