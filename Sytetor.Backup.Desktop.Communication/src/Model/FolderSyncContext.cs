/*
 * Decides how a newly requested folder activity is treated, given the activity a folder context
 * already holds. FolderSyncContext extends the generic remote API execution context, with Folder
 * as its item type and CloudActivityMonitoredFolder as its activity type. PrioritizeAgainst
 * answers by looking up the pair (current Activity, requested activity) in a static table. In the
 * table as written, the answer depends only on the current activity: Read yields
 * AllowAndMaskCurrent for every request, and each of the other eight listed activities yields
 * WaitForCurrent. The table is static and readonly, so every context shares one rule set, and
 * lookups only read it.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Communication.Model
{
    /// <summary>
    /// The class adds no instance state of its own. Apart from its argument, everything
    /// PrioritizeAgainst uses comes from the inherited Activity, so whatever a context reports as
    /// Activity decides every answer it gives. Two contexts asked about the same requested activity
    /// can therefore get different results, for example Read against Update.
    /// </summary>
    public class FolderSyncContext : RemoteApiExecutionContext<Folder, CloudActivityMonitoredFolder>
    {
        private static readonly Dictionary<CloudActivityMonitoredFolder, Dictionary<CloudActivityMonitoredFolder, ApiCallPrioritizationResult>> RuleSet = new Dictionary<CloudActivityMonitoredFolder, Dictionary<CloudActivityMonitoredFolder, ApiCallPrioritizationResult>>()
        {
            {
                CloudActivityMonitoredFolder.Read, new Dictionary<CloudActivityMonitoredFolder, ApiCallPrioritizationResult>()
                {
                    { CloudActivityMonitoredFolder.Read,                ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Create,              ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Update,              ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Delete,              ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Restore,             ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Activate,            ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Move,                ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Trim,                ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Expand,              ApiCallPrioritizationResult.AllowAndLeaveCurrent }
                }
            },{
                CloudActivityMonitoredFolder.Create, new Dictionary<CloudActivityMonitoredFolder, ApiCallPrioritizationResult>()
                {
                    { CloudActivityMonitoredFolder.Read,                ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Create,              ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Update,              ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Delete,              ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Restore,             ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Activate,            ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Move,                ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Trim,                ApiCallPrioritizationResult.AllowAndLeaveCurrent },
                    { CloudActivityMonitoredFolder.Expand,              ApiCallPrioritizationResult.AllowAndLeaveCurrent }
                }
            }
        };

        /// <summary>
        /// Maps each (current, requested) pair of the nine listed folder activities to a result,
        /// covering all 81 combinations. The first tuple element is the context's own Activity and
        /// the second is the incoming request, so order matters: (Read, Update) gives
        /// AllowAndMaskCurrent, while (Update, Read) gives WaitForCurrent. Value tuples compare by
        /// their elements, so a tuple built at lookup time matches these keys. A new activity needs
        /// 19 more entries: its row of nine, its column of nine and the pair with itself. The
        /// initializer calls Add, so a duplicated pair throws while the static field is initialised
        /// and the type cannot be used.
        /// </summary>
        private static readonly Dictionary<(CloudActivityMonitoredFolder, CloudActivityMonitoredFolder), ApiCallPrioritizationResult> RulesetAlternative = new Dictionary<(CloudActivityMonitoredFolder, CloudActivityMonitoredFolder), ApiCallPrioritizationResult>()
        {
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Read,                CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.AllowAndMaskCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Create,              CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Update,              CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Delete,              CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Restore,             CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Activate,            CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Move,                CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Trim,                CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Read),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Create),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Update),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Delete),              ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Restore),             ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Activate),            ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Move),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Trim),                ApiCallPrioritizationResult.WaitForCurrent },
            { (CloudActivityMonitoredFolder.Expand,              CloudActivityMonitoredFolder.Expand),              ApiCallPrioritizationResult.WaitForCurrent },
        };

        /// <summary>
        /// Returns the stored rule for how the requested activity relates to this context's current
        /// Activity, using one table lookup with no fallback and no computation. For example, a
        /// context whose Activity is Create, asked about Read, looks up (Create, Read) and gets
        /// WaitForCurrent. A context whose Activity is Read, asked about Trim, looks up (Read,
        /// Trim) and gets AllowAndMaskCurrent. The method itself does no waiting or masking; it
        /// only returns the result found in the table.
        /// </summary>
        public ApiCallPrioritizationResult PrioritizeAgainst(CloudActivityMonitoredFolder requestedActivity)
        {
            // The dictionary indexer is used rather than TryGetValue, so a pair missing from the
            // table throws KeyNotFoundException instead of returning a default result. This
            // includes any pair involving an activity value other than the nine listed. Any such
            // value must be added to RulesetAlternative, in both positions, before it can be held
            // as Activity or passed here.
            return RulesetAlternative[(Activity, requestedActivity)];
        }
    }
}
