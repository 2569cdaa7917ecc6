/*
 * Contract for a synchronization component that checks whether a file, given by path or by model,
 * is accessible and whether a cloud activity can run. Each check returns a success flag with a
 * message. The file checks take throwIfCheckFails and logIfCheckFails flags, both true by default.
 * The component also exposes the executor used for cloud activities, plus shared ActivityDirective
 * instances that pair a suggested flow (proceed, delay, retry or abort) with a short comment.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.ComponentModel.DataAnnotations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

// Components

public interface ISynchronizationHelper : 
    IComponent<ISynchronizationServiceContext>
{
    // Other Dependencies
    ActivityExecutor CloudActivityExecutor { get; }

    // File Methods
    Task<(bool checkIsOk, string resultMessage)> CheckFileAccessibilityAsync(string filePath, string activityDescription, bool throwIfCheckFails = true, bool logIfCheckFails = true);
    Task<(bool checkIsOk, string resultMessage)> CheckFileAccessibilityAsync(Domains.DataAccess.Model.File file, string activityDescription, bool throwIfCheckFails = true, bool logIfCheckFails = true);

    // Cloud Methods
    Task<(bool checkIsOk, string resultMessage)> IsCloudActivityAvailableAsync(Domains.Communication.Model.CloudActivity cloudActivity);

    /// <summary>
    /// The fields are static readonly, so each name always refers to the same shared instance.
    /// </summary>
    public static class PredefinedActivityDirectives
    {
        public static readonly ActivityDirective EverythingIsFineGoAhead = new() { SuggestedFlow = ActivityFlow.Proceed, Comments = "Ok." };
        public static readonly ActivityDirective NoCloudServiceConnectionWaitPlease = new() { SuggestedFlow = ActivityFlow.Delay, Comments = "Waiting for cloud service connection." };
        public static readonly ActivityDirective UploadIsTooSlowYouShouldRetry = new() { SuggestedFlow = ActivityFlow.Retry, Comments = "Upload is too slow." };
        public static readonly ActivityDirective CancellationRequestedYouShouldStop = new() { SuggestedFlow = ActivityFlow.Abort, Comments = "Cancellation requested." };
    }
}
