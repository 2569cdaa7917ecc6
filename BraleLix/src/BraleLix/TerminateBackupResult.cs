/*
 * Result of terminating a backup: a success flag and a metadata path.
 */
using System;

namespace BraleLix
{
    public class TerminateBackupResult
    {
        public String metadata_path;
        public bool success;
    }
}
