/*
 * Provides the application manager's object factory; it exposes the ObjectFactory base under
 * IApplicationManagerObjectFactory and adds no members or setup.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;

namespace Sytetor.Backup.Desktop.ApplicationManager.Factory;

public class ApplicationManagerObjectFactory : ObjectFactory, IApplicationManagerObjectFactory
{
    public ApplicationManagerObjectFactory()
    {
    }
}
