using System;
using System.Collections.Generic;

namespace USNBackup
{
    /// <summary>
    /// Maps a database file's original full path to the folder where it should be restored. The
    /// file name itself is kept.
    /// </summary>
    public class SQLRestoreNameMap
    {
        public string OriginalName { get; set; }
        public string RestoredDirectory { get; set; }

        public SQLRestoreNameMap(string _OriginalName, string _RestoredDir)
        {
            OriginalName = _OriginalName;
            RestoredDirectory = _RestoredDir;
        }
    }

    /// <summary>
    /// The flow is: queue the restores, call SubmitRestore, report each database's result, then
    /// call PostOperation. Call FreeObject if PostOperation is skipped.
    /// </summary>
    public class SQLRestoreManager
    {
        BraleLix.VSS_SQL_Restore_Manager clr_manager;
        /// <summary>
        /// These hold the last error from the native manager. Read them after any call that returns
        /// false.
        /// </summary>
        public string ErrorDescription { get { return clr_manager.error_description; } }
        public NAR_VSS_SQL_RESTORE_ERROR ErrorEnum { get { return clr_manager.error_enum; } }

        public SQLRestoreManager()
        {
            clr_manager = new BraleLix.VSS_SQL_Restore_Manager();
        }

        /// <summary>
        /// Queues in place restoration.
        /// </summary>
        /// <param name="VersionMetadataPath">Version's metadata path</param>
        public bool QueueInPlace(string VersionMetadataPath)
        {
            return clr_manager.queue_in_place(VersionMetadataPath);
        }

        /// <summary>
        /// Queues restoration with rename.
        /// </summary>
        /// <param name="VersionMetadataPath">Version's metadata path</param>
        /// <param name="NameMaps">List of mappings. (Original name, and restored directory). Backup file's original name will be preserved.</param>
        public bool QueueWithRename(string VersionMetadataPath, List<SQLRestoreNameMap> NameMaps)
        {
            List <BraleLix.VSS_Name_Mapping> NameMaps_Internal = new List<BraleLix.VSS_Name_Mapping>();

            // Each managed map is copied into a native mapping at the same index, so the order is
            // preserved.
            for(int i = 0; i < NameMaps.Count; i++)
            {
                NameMaps_Internal.Add(new BraleLix.VSS_Name_Mapping());
                NameMaps_Internal[i] = new BraleLix.VSS_Name_Mapping();
                NameMaps_Internal[i].original_fullpath = NameMaps[i].OriginalName;
                NameMaps_Internal[i].alternate_directory = NameMaps[i].RestoredDirectory;
            }

            // A false result throws instead of being returned, so a normal return from this method
            // is always true.
            var resultOfCall = clr_manager.queue_alternate_path(VersionMetadataPath, NameMaps_Internal);
            if(resultOfCall == false)
            {
                throw new Exception("You should have read function documentation, dont expect miracles. Please don't file a bug.");
            }

            return resultOfCall;
        }


        public bool SubmitRestore()
        {
            return clr_manager.submit();
        }

        public bool PostOperation()
        {
            return clr_manager.post();
        }

        /// <summary>
        /// Only valid before PostOperation call.
        /// </summary>
        public void ReportAsFailed(string InstanceName, string DatabaseName)
        {
            // The instance and database names must match those of a queued restore so the native
            // side can match the report.
            clr_manager.report_as_failed(InstanceName, DatabaseName);
        }

        /// <summary>
        /// Only valid before PostOperation call.
        /// </summary>
        public void ReportAsSucceeded(string InstanceName, string DatabaseName)
        {
            clr_manager.report_as_succeeded(InstanceName, DatabaseName);
        }

        /// <summary>
        /// You have to call this method if you don't call PostOperation().
        /// </summary>
        public void FreeObject()
        {
            clr_manager.free_context();
        }
    }
}
