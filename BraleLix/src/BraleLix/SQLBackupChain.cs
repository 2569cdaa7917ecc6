/*
 * Groups SQLVersion entries under one SQL component and instance, along with its identifiers and a
 * database backup guid.
 */
using System;
using System.Collections.Generic;

namespace BraleLix
{
    public class SQLBackupChain
    {
        public List<SQLVersion> Versions;
        public String componentName;
        public String instanceName;
        public String instanceIdentifier;
        public String classIdentifier;
        public String databaseBackupGuid;
    }
}
