using Microsoft.Extensions.Logging;
using AutoMapper;

using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Utility.Attribute;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Exception;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Error;
using Newtonsoft.Json;


namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    [Encapsulation(Encapsulation.Provider), SessionService]
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
    }
}
