/*
 * Base context classes that gather configuration, runtime info, services, data, the object mapper
 * and the publisher from an Autofac lifetime scope when constructed. The four-parameter class
 * resolves these eagerly in its constructor. The derived class fixes them to the global interfaces
 * and also resolves object, message and event factories. All instances of one closed generic type
 * share a single activity executor.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Autofac;
using Microsoft.Extensions.Logging;
using System;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Context;

public abstract class ContextBase<TConfiguration, TRuntimeInfo, TServiceStore, TDataStore>
    : IContext<TConfiguration, TRuntimeInfo, TServiceStore, TDataStore>
{
    /// <summary>
    /// As a static field of a generic class, it is built once per distinct set of type arguments,
    /// before that type is first used. StaticContext.AutofacServiceProvider must already resolve
    /// the logger at that point, or the failure surfaces as a TypeInitializationException.
    /// Activities get a 15-minute timeout and Debug-level logging.
    /// </summary>
    private static readonly ActivityExecutor DefaultActivityExecutor = ActivityExecutor
        .Create()
        .WithTimeout(TimeSpan.FromMinutes(15))
        .WithLogging(StaticContext.AutofacServiceProvider.Resolve<ILogger<ICommonContext>>(), LogLevel.Debug)
        .Build();

    /// <summary>
    /// Resolves every dependency at once, so a type missing from the scope makes construction throw
    /// instead of failing later. The scope's registrations decide whether each instance is shared
    /// or new.
    /// </summary>
    protected ContextBase(ILifetimeScope lifetimeScope)
    {
        Configuration = lifetimeScope.Resolve<TConfiguration>();
        Runtime = lifetimeScope.Resolve<TRuntimeInfo>();
        Services = lifetimeScope.Resolve<TServiceStore>();
        Data = lifetimeScope.Resolve<TDataStore>();
        Mapper = lifetimeScope.Resolve<IMapper>();
        Publisher = lifetimeScope.Resolve<IPublisher>();
    }

    public TConfiguration Configuration { get; }
    public TRuntimeInfo Runtime { get; }
    public TServiceStore Services { get; }
    public TDataStore Data { get; }
    public ActivityExecutor ActivityExecutor => DefaultActivityExecutor;
    public IMapper Mapper { get; }
    public IPublisher Publisher { get; }
}

/// <summary>
/// Pins the general context to the global interfaces. The base constructor resolves those first,
/// then this one resolves the three factories from the same scope.
/// </summary>
public abstract class ContextBase<TObjectFactory, TMessageFactory, TEventFactory>
    : ContextBase<IGlobalConfiguration, IRuntimeInfo, IServiceStore, IDataCollection>,
        IContext<TObjectFactory, TMessageFactory, TEventFactory>
    where TObjectFactory : IObjectFactory where TMessageFactory : IMessageFactory where TEventFactory : IEventFactory
{
    protected ContextBase(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
        ObjectFactory = lifetimeScope.Resolve<TObjectFactory>();
        MessageFactory = lifetimeScope.Resolve<TMessageFactory>();
        EventFactory = lifetimeScope.Resolve<TEventFactory>();
    }

    public TObjectFactory ObjectFactory { get; }
    public TMessageFactory MessageFactory { get; }
    public TEventFactory EventFactory { get; }
}
