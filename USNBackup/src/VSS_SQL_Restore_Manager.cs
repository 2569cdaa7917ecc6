using System;
using System.Collections.Generic;

namespace USNBackup
{
    /// <summary>
    /// Name mapping for a file of a SQL restore.
    /// </summary>
    public class SQLRestoreNameMap
    {
        /// <summary>
        /// Original name of the file. (Almost fullpath)
        /// </summary>
        public string OriginalName { get; set; }
        /// <summary>
        /// Desired output file directory
        /// </summary>
        public string RestoredDirectory { get; set; }

        public SQLRestoreNameMap()
        {
        }

        public SQLRestoreNameMap(string _OriginalName, string _RestoredDir)
        {
            OriginalName = _OriginalName;
            RestoredDirectory = _RestoredDir;
        }
    }

    /// <summary>
    /// Lifecycle is queue restores, SubmitRestore, PostOperation, report each database as succeeded
    /// or failed, then FreeObject.
    /// </summary>
    public class SQLRestoreManager
    {
        private BraleLix.VSS_SQL_Restore_Manager clr_manager;

        /// <summary>
        /// String error description. May change in time.
        /// </summary>
        public string ErrorDescription
        {
            get
            {
                return clr_manager.error_description;
            }
        }
        /// <summary>
        /// Error enumeration.
        /// </summary>
        public ALNEMEX_VSS_SQL_RESTORE_ERROR ErrorEnum
        {
            get
            {
                return clr_manager.error_enum;
            }
        }

        /// <summary>
        /// This method initializes SQL_Restore_Manager.
        /// </summary>
        public SQLRestoreManager()
        {
            clr_manager = new BraleLix.VSS_SQL_Restore_Manager();
        }

        /// <summary>
        /// Queue restore operation INPLACE.
        /// Original version of the database will be REPLACED with restored version.
        /// </summary>
        /// <param name="VersionMetadataPath">Version metadata file path.</param>
        /// <returns></returns>
        public bool QueueInPlace(string VersionMetadataPath)
        {
            return clr_manager.queue_in_place(VersionMetadataPath);
        }

        /// <summary>
        /// Queue restore operation with custom file names.
        /// </summary>
        /// <param name="VersionMetadataPath"></param>
        /// <param name="NameMaps"></param>
        /// <returns></returns>
        public bool QueueWithRename(string VersionMetadataPath, List<SQLRestoreNameMap> NameMaps)
        {
            // Each name map becomes one native mapping, sent in list order.
            List<BraleLix.VSS_Name_Mapping> mappings = new List<BraleLix.VSS_Name_Mapping>();
            for (int i = 0; i < NameMaps.Count; i++)
            {
                BraleLix.VSS_Name_Mapping mapping = new BraleLix.VSS_Name_Mapping();
                mapping.original_fullpath = NameMaps[i].OriginalName;
                mapping.alternate_directory = NameMaps[i].RestoredDirectory;
                mappings.Add(mapping);
            }

            // The name HRESULT stands for a plain success flag here.
            bool HRESULT =  clr_manager.queue_alternate_path(VersionMetadataPath, mappings);

            // A false result from the native call throws here instead of being returned, so
            // callers see only true.
            if (!HRESULT)
            {
                throw new Exception("You should have read function documentation, dont expect miracles. Please don't file a bug.");
            }

            return HRESULT;
        }

        /// <summary>
        /// After queuing all desired restore operations, use this function to pass data to the VSSService.
        /// </summary>
        /// <returns></returns>
        public bool SubmitRestore()
        {
            return clr_manager.submit();
        }

        /// <summary>
        /// Post restore operation.
        /// </summary>
        /// <returns></returns>
        public bool PostOperation()
        {
            return clr_manager.post();
        }

        /// <summary>
        /// Report to VSSService as failed.
        /// </summary>
        /// <param name="InstanceName"></param>
        /// <param name="DatabaseName"></param>
        public void ReportAsFailed(string InstanceName, string DatabaseName)
        {
            clr_manager.report_as_failed(InstanceName, DatabaseName);
        }

        public void ReportAsSucceeded(string InstanceName, string DatabaseName)
        {
            clr_manager.report_as_succeeded(InstanceName, DatabaseName);
        }

        /// <summary>
        /// Free allocated object in CLR.
        /// </summary>
        public void FreeObject()
        {
            clr_manager.free_context();
        }
    }
}
