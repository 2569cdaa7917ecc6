using System.Collections.Concurrent;
using System.Linq.Expressions;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Tests.TaskScheduling;

/// <summary>
/// The collection of the tests that build the agent's container.
/// </summary>
public static class AgentHost
{
    /// <summary>
    /// The host's container is process-wide (StaticContext, the default Quartz scheduler), so the
    /// tests that build one run one after another.
    /// </summary>
    public const string Collection = "Agent container";
}
