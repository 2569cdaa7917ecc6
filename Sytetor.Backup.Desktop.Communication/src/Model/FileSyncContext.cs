/*
 * Decides how a newly requested file operation should be handled relative to the operation this
 * context already carries, by looking up the ordered pair (current activity, requested activity)
 * in a fixed table. FileSyncContext specializes the generic remote API execution context for the
 * data-access File model and the CloudActivityMonitoredFile activity type, and the current
 * activity comes from the inherited Activity member. The lookup table is private and static, built
 * once when the type is first used and shared by every instance; PrioritizeAgainst is the only
 * code here that reads it. That read has no fallback, so the table must hold every pair that can
 * reach it.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Communication.Model
{
    /// <summary>
    /// Binds the generic execution context to the File model and the CloudActivityMonitoredFile
    /// type, so the inherited Activity read in PrioritizeAgainst is the same kind of value as the
    /// requested activity and both fit into one tuple key. The File alias above makes the type
    /// argument the data-access model File wherever File appears in this file. The class adds no
    /// instance state of its own, and the table is private and never changed after initialization.
    /// Two instances with the same Activity therefore give the same answer for the same request.
    /// </summary>
    public class FileSyncContext : RemoteApiExecutionContext<File, CloudActivityMonitoredFile>
    {
        private static readonly Dictionary<CloudActivityMonitoredFile, Dictionary<CloudActivityMonitoredFile, ApiCallPrioritizationResult>> RuleSet = new Dictionary<CloudActivityMonitoredFile, Dictionary<CloudActivityMonitoredFile, ApiCallPrioritizationResult>>()
        {
            /* Read vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            {
                CloudActivityMonitoredFile.Read,
                new Dictionary<CloudActivityMonitoredFile, ApiCallPrioritizationResult>()
                {
                    { CloudActivityMonitoredFile.Read, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Create, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Update, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Delete, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Restore, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Move, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.ReadVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.CreateVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.UpdateVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.DeleteVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.RestoreVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.GetUploadOperation, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.GetUploadId, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                }
            },
            /* Create vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            {
                CloudActivityMonitoredFile.Create,
                new Dictionary<CloudActivityMonitoredFile, ApiCallPrioritizationResult>()
                {
                    { CloudActivityMonitoredFile.Read, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Create, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Update, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Delete, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Restore, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.Move, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.ReadVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.CreateVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.UpdateVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.DeleteVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.RestoreVersion, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.GetUploadOperation, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFile.GetUploadId, ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                }
            }
        };
        /// <summary>
        /// Keyed by (current activity, requested activity), with one entry per ordered pair: 13
        /// activities give 13 × 13 = 169 entries. In every row the result depends only on the first
        /// element. Read yields AllowAndMaskCurrent. ReadVersion, GetUploadOperation and
        /// GetUploadId yield AllowAndLeaveCurrent. Create, Update, Delete, Restore, Move,
        /// CreateVersion, UpdateVersion, DeleteVersion and RestoreVersion yield WaitForCurrent.
        /// Order in the tuple matters: (Create, Read) gives WaitForCurrent, while (Read, Create)
        /// gives AllowAndMaskCurrent. Value-tuple keys compare element by element, so the enum
        /// pairs match by value. A duplicate pair makes the initializer's Add throw during static
        /// initialization, and the type then fails on first use.
        /// </summary>
        private static readonly Dictionary<(CloudActivityMonitoredFile, CloudActivityMonitoredFile), ApiCallPrioritizationResult> RulesetAlternative = new Dictionary<(CloudActivityMonitoredFile, CloudActivityMonitoredFile), ApiCallPrioritizationResult>()
        {
            /* Read vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFile.Read, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.AllowAndMaskCurrent },
            /* Create vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Create, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* Update vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Update, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* Delete vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Delete, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* Restore vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Restore, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* Move vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.Move, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* ReadVersion vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.ReadVersion, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            /* CreateVersion vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.CreateVersion, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* UpdateVersion vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.UpdateVersion, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* DeleteVersion vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.DeleteVersion, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* RestoreVersion vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFile.RestoreVersion, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.WaitForCurrent },
            /* GetUploadOperation vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadOperation, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            /* GetUploadId vs (Read, Create, Update, Delete, Restore, Move, ReadVersion, CreateVersion, UpdateVersion, DeleteVersion, RestoreVersion, GetUploadOperation, GetUploadId) */
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.Read), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.Create), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.Update), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.Delete), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.Restore), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.Move), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.ReadVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.CreateVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.UpdateVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.DeleteVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.RestoreVersion), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.GetUploadOperation), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
            { (CloudActivityMonitoredFile.GetUploadId, CloudActivityMonitoredFile.GetUploadId), ApiCallPrioritizationResult.AllowAndLeaveCurrent },
        };

        /// <summary>
        /// Compares the activity this context already carries with requestedActivity and returns
        /// the outcome stored for that pair. The context's own activity is always the first tuple
        /// element, so it picks the row, and the request picks the column. With the table as
        /// filled, the answer is fixed by the current activity alone. For example, a context whose
        /// Activity is Move returns WaitForCurrent for every request, including another Move. A
        /// context on ReadVersion returns AllowAndLeaveCurrent even for a requested Delete.
        /// requestedActivity is an enum value type, so there is no null case to handle.
        /// </summary>
        public ApiCallPrioritizationResult PrioritizeAgainst(CloudActivityMonitoredFile requestedActivity)
        {
            // This is a single indexer read with no TryGetValue fallback, so a pair absent from
            // RulesetAlternative throws KeyNotFoundException instead of yielding a default
            // outcome. That includes any enum value outside the 13 listed, such as one cast from
            // an integer. Adding a 14th CloudActivityMonitoredFile member needs 27 new entries
            // before it can be prioritized as either current or requested: 14 for its own row and
            // 13 for its column. Swapping the tuple order here would swap rows and columns. A
            // context on Read asked about Create would then return WaitForCurrent instead of
            // AllowAndMaskCurrent.
            return RulesetAlternative[(Activity, requestedActivity)];
        }
    }
}
