namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model
{
    /// <summary>
    /// This key define the different status that a maintenance task could take according to the task work-flow
    /// </summary>
    public enum MaintenanceTaskStatus
    {
        /// <summary>
        /// This value define the first state of the maintenance task when it is received by the desktop agent
        /// </summary>
        Pending = 1,

        /// <summary>
        /// This value identify that the maintenance task is under processing in the desktop agent
        /// </summary>
        AgentHandlingInprogress = 2,

        /// <summary>
        /// This value identify that the maintenance task has completed the agent processing successfully
        /// </summary>
        AgentHandlingSucceeded = 3,

        /// <summary>
        /// This value identify that the maintenance task has completed the agent processing but with failure status
        /// </summary>
        AgentHandlingFailed = 4,

        /// <summary>
        /// This value identify that the maintenance task agent processing is completed and it is still uploading the logs and diagnostics
        /// </summary>
        AgentUploadInprogress = 5,

        /// <summary>
        /// This value identify that the maintenance task is under processing by the cloud system AFTER the agent has done the main part of the work
        /// </summary>
        CloudHandlingInprogress = 6,

        /// <summary>
        /// This value identify the final state of the maintenance task when the agent did the main part of the job and the cloud completed it successfully as well
        /// </summary>
        CloudHandlingSucceeded = 7,

        /// <summary>
        /// This value identify the final state of the maintenance task when the agent did the main part of the job but the cloud completed it with failure
        /// </summary>
        CloudHandlingFailed = 8,

        /// <summary>
        /// Resync states are numbered after Completed, so state order does not follow numeric
        /// order.
        /// </summary>
        CloudRequiresFilesResync = 9,

        /// <summary>
        /// Completed sits between the two resync groups at value 10.
        /// </summary>
        Completed = 10,

        /// <summary>
        /// Files-only, folders-only and combined resync are three separate values, not flags.
        /// </summary>
        CloudRequiresFoldersResync = 11,
        CloudRequiresFilesAndFoldersResync = 12
    }
}
