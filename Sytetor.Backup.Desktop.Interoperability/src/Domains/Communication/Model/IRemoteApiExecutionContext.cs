using System;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;

/// <summary>
/// Execution information for a remote api
/// </summary>
public interface IRemoteApiExecutionContext<TSubject, TActivity> : IIdentifiableByNumber
{
    /// <summary>
    /// Gets or sets cancellation token source of remote api execution
    /// </summary>
    CancellationTokenSource Cancellation { get; set; }

    /// <summary>
    /// Gets or sets end date of remote api execution
    /// </summary>
    DateTime? EndedAt { get; set; }

    /// <summary>
    /// Gets or sets activity description of remote api execution
    /// </summary>
    TActivity Activity { get; set; }

    /// <summary>
    /// Gets or sets start date of remote api execution
    /// </summary>
    DateTime StartedAt { get; set; }

    /// <summary>
    /// Gets or sets subject that executed api
    /// </summary>
    TSubject Subject { get; set; }
}
