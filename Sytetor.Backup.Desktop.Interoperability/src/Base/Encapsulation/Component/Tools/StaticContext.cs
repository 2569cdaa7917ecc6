/*
 * Process-wide holder for an Autofac scope and default stream buffer sizes. EncryptionManager
 * resolves from that scope on every access and is null while no scope is set.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;

public static class StaticContext
{
    public static ILifetimeScope? AutofacServiceProvider { get; set; }
    public static IEncryptionManager? EncryptionManager => AutofacServiceProvider?.Resolve<IEncryptionManager>();

    public static int DefaultStreamSendBufferSize { get; set; } = 65536; //64kb

    public static int DefaultStreamReceiveBufferSize { get; set; } = 65536; //64kb
}
