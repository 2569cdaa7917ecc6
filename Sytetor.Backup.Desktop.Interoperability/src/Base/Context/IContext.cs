/*
 * Contracts through which components reach shared services. The four-parameter interface exposes a
 * mapper, a publisher, an activity executor, and typed configuration, runtime info, services and
 * data. Its type parameters are covariant, so a context with more specific types can stand where a
 * more general one is expected. IContext fixes those types to the common interfaces. The
 * three-factory form adds object, message and event factories while remaining an IContext.
 */
using AutoMapper;
using Microsoft.Extensions.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Context
{
    public interface IContext<out TObjectFactory, out TMessageFactory, out TEventFactory> :
        IContext,
        IContext<IGlobalConfiguration, IRuntimeInfo, IServiceStore, IDataCollection>
        where TObjectFactory : IObjectFactory
        where TMessageFactory : IMessageFactory
        where TEventFactory : IEventFactory
    {
        TObjectFactory ObjectFactory { get; }
        TMessageFactory MessageFactory { get; }
        TEventFactory EventFactory { get; }
    }

    /// <summary>
    /// Any context: the common configuration, runtime, services and data, as components read them.
    /// </summary>
    public interface IContext : IContext<IGlobalConfiguration, IRuntimeInfo, IServiceStore, IDataCollection>
    {
    }

    public interface IContext<out TConfiguration, out TRuntimeInfo, out TServiceStore, out TDataStore>
    {
        public IMapper Mapper { get; }
        public IPublisher Publisher { get; }

        public TConfiguration Configuration { get; }
        /// <summary>
        /// Runtime is the only member declared nullable, so callers must handle its absence.
        /// </summary>
        public TRuntimeInfo? Runtime { get; }
        public TServiceStore Services { get; }
        public TDataStore Data { get; }
        public ActivityExecutor ActivityExecutor { get; }
    }
}
