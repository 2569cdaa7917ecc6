/*
 * Looks up cloud-side metadata and version history for managed backup files. GetFileAsync takes
 * one file record and picks one of three API clients (database backup, email backup or general
 * file API) from the record's managed type. GetFileVersionsAsync takes a set of file ids plus an
 * application domain, loads each record from the file repository and picks the client from the
 * domain instead. Both treat a record without a cloud id as having nothing in the cloud. Both
 * report unsupported cases by throwing component exceptions built by the context's message
 * factory.
 */
using Autofac;
using AutoMapper;
using Devolutions.NarImage;
using Devolutions.NarImage.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Sytetor.Backup.Desktop.FileSystem.Component;
using Sytetor.Backup.Desktop.FileSystem.NarImage;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Exception;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Hardware.NarImage;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;
using Sytetor.Backup.Desktop.Interoperability.Service.ClrHost.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
using FileVersionInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileVersionInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService
        : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
    {
        /// <summary>
        /// Throws when the request carries no file. A file that was never uploaded (CloudId null)
        /// yields null rather than an exception, despite the non-nullable return type, so callers
        /// must check for null.
        /// </summary>
        public async Task<FileInfo> GetFileAsync(IServiceRequest<File> request)
        {
            var file = request.Data;

            if (file == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "File is null!");
            }

            FileInfo? fileInfo = null;
            if (file.CloudId == null)
            {
                return fileInfo!;
            }

            // Only SqlBackup, PstBackup and FolderBackup reach a client; folders, plain or local
            // files and any other value throw. For example, a PstBackup record with CloudId 42
            // results in GetPstFileAsync(42).
            switch (file.ManagedType)
            {
                case ManagedFileSystemEntryType.Folder:
                    throw Context.MessageFactory.CreateComponentException(this, "The specified filesystem entry is recognized as folder!");

                case ManagedFileSystemEntryType.LocalFolder:
                    throw Context.MessageFactory.CreateComponentException(this, "The specified filesystem entry is recognized as folder!");

                case ManagedFileSystemEntryType.SqlBackup:
                    // The null-forgiving Value is backed by the CloudId check above, which returns
                    // early for null.
                    fileInfo = await _databaseBackupFileApiClient.GetSqlFileAsync(file.CloudId!.Value);
                    break;

                case ManagedFileSystemEntryType.PstBackup:
                    fileInfo = await _emailBackupApiClient.GetPstFileAsync(file.CloudId!.Value);
                    break;

                case ManagedFileSystemEntryType.FolderBackup:
                    // Unlike the other two clients, the file API client receives the whole record
                    // as well as its cloud id.
                    fileInfo = await _fileApiClient.GetFileAsync(file, file.CloudId!.Value);
                    break;

                case ManagedFileSystemEntryType.File:
                    throw Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!");

                case ManagedFileSystemEntryType.LocalFile:
                    throw Context.MessageFactory.CreateComponentException(this, "The backup type of the file is not supported yet!");

                default:
                    throw Context.MessageFactory.CreateComponentException(this, "File is not one of the backup types!");
            }

            return fileInfo;
        }

        /// <summary>
        /// Collects versions for every distinct id into one flat list, ordered by each id's first
        /// appearance and then by the order each client returns.
        /// </summary>
        public async Task<List<FileVersionInfo>> GetFileVersionsAsync(IServiceRequest<DomainItemSet<long>> request)
        {
            var result = new List<FileVersionInfo>();

            var files = request.Data.Items;

            // Duplicate ids are queried once; ids [5, 5, 7] cause lookups for 5 and 7 only.
            foreach (var fileId in files.Distinct())
            {
                // Each record is fetched one at a time and awaited before the next, so calls to
                // the repository and the clients run sequentially.
                var file = await _fileRepository.GetAsync(fileId, "Parent");

                // Ids with no stored record, or whose record has no cloud id, are skipped
                // silently, so the result can be empty without any error.
                if (file?.CloudId == null)
                {
                    continue;
                }

                IEnumerable<FileVersionInfo>? versions = null;

                // One domain applies to every id in the request. An unsupported domain throws at
                // the first record that has a cloud id, discarding versions already collected. If
                // no record has a cloud id, the method returns an empty list without throwing.
                switch (request.Data.Domain)
                {
                    case ApplicationDomain.TalvoVelup:
                        versions = await _fileApiClient.GetFileVersionsAsync(file, file.CloudId.Value);
                        break;

                    case ApplicationDomain.DatabaseBackup:
                        versions = await _databaseBackupFileApiClient.GetSqlFileVersionsAsync(file.CloudId.Value);
                        break;

                    case ApplicationDomain.EmailBackup:
                        versions = await _emailBackupApiClient.GetPstFileVersionsAsync(file.CloudId.Value);
                        break;

                    case ApplicationDomain.FullSystemBackup:
                        throw Context.MessageFactory.CreateComponentException(this, "The backup type is not supported yet!");
                    
                    case ApplicationDomain.Filesystem:
                        throw Context.MessageFactory.CreateComponentException(this, "The backup type is not recognized!");
                    
                    default:
                        throw Context.MessageFactory.CreateComponentException(this, "The backup type is not recognized!");
                }

                // A null answer from a client is treated as no versions for that file.
                result.AddRange(versions ?? Array.Empty<FileVersionInfo>());
            }

            return result;
        }
    }
}
