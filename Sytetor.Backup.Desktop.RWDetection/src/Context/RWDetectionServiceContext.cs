/*
 * Gives the detection service a context typed to its object, message and event factory interfaces.
 * The constructor only passes the Autofac scope to ContextBase, which holds all the behaviour.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;

namespace Sytetor.Backup.Desktop.RWDetection.Context;

public class RWDetectionServiceContext: ContextBase<IRWDetectionObjectFactory, IRWDetectionMessageFactory, IRWDetectionEventFactory>,
    IRWDetectionServiceContext{
    public RWDetectionServiceContext(ILifetimeScope lifetimeScope) : base(lifetimeScope){
    }
}
