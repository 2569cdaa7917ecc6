/*
 * Adds a folder record and reports the outcome in a service response rather than by throwing. A
 * null request or model, or a path already stored, returns an error response at once. Otherwise
 * the request is mapped to a Folder entity, its password is encrypted, and the entity is saved
 * through one context.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        public async Task<IServiceResponse<Folder>> AddAsync(IServiceRequest<AddFolderRequest> request)
        {
            IServiceResponse<Folder> result = new ServiceResponse<Folder>();

            var logger = GetLogger<IFolderBackupService>();
            var machineName = GetService<IMachineNameService>().GetName();
            var encryptionService = GetService<IEncryptionService>();

            // A null request or a null model returns an error response before any database access.
            if (request is null || request?.Model is null)
            {
                return result.SetRequestNullEror(logger, machineName);
            }

            // This query runs outside the try block, so an exception from it reaches the caller
            // instead of becoming an Error response.
            var exist = await GetContext().Folders.AnyAsync(x => x.Path == request.Model.Path);

            if (exist == true)
            {
                return result.ModelAlreadyExist(logger, machineName);
            }

            try
            {
                var mapper = GetService<IMapper>();

                var entity = mapper.Map<AddFolderRequest, Folder>(request.Model);
                // The mapped password is replaced with its encrypted form before saving, so the
                // plain value from the request is not stored.
                var encryptedPassword = encryptionService.Encrypt(request.Model.Password);

                entity.Password = encryptedPassword;

                var context = GetContext();
                await context.Folders.AddAsync(entity);

                // Saves through the same context the entity was added to.
                await context.SaveChangesAsync();

                // On success Data is the tracked entity, which carries values set during the save,
                // such as a database-generated key.
                result.Data = entity;
                result.Status = Interoperability.Domains.FolderBackup.Service.ServiceStatusType.Success;
            }
            catch (Exception erorr)
            {
                result.Status = Interoperability.Domains.FolderBackup.Service.ServiceStatusType.Error;
                // The error text is the full exception string, then a space, then the machine
                // name.
                result.Errors.Add(erorr.ToString() + $" {machineName}");
                return result;
            }

            return result;
        }
    }
}
