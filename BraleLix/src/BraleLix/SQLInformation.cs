/*
 * Describes one SQL instance and component by name and identifiers, plus a list of related files.
 */
using System;
using System.Collections.Generic;

namespace BraleLix
{
    public class SQLInformation
    {
        public String instanceName;
        public String componentName;
        public String instanceIdentifier;
        public String classIdentifier;
        public List<String> relatedFiles;
    }
}
