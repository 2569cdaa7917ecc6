/*
 * Reacts to the result of a synchronization event by updating the email backup session's PST
 * schedule. When the event carries a file system entry of managed type File, the stored file
 * record is loaded by that entry's id and handed to the session manager together with the event's
 * success flag and exception. An event without a file entry is only logged as a warning, and
 * entries of any other managed type are ignored. Any exception raised while handling the result is
 * logged and not rethrown.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Api.SynchronizationManager.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Api.SynchronizationManager.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Event.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Disc.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Disc.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service.Api;
using Sytetor.Backup.Desktop.Interoperability.Domains.Log.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.EventHandler.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.ServiceClient;
using BaseEntity = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base.BaseEntity<long>;
using Message = Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message.Message;
using Error = Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Error.Error;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {


        /// <summary>
        /// Handles one synchronization result; the returned task completes without faulting,
        /// because all failures are caught inside.
        /// </summary>
        private async Task On_SynchronizationEvent_OnResult(SynchronizationEvent synchronizationEvent)
        {
            // The repository lookup and the schedule update both run inside this block, so an
            // error in either ends up in the error log instead of reaching whoever raised the
            // event.
            try
            {
                // The pattern is false both for a null event and for an event whose File is null,
                // and otherwise binds the entry to siteEvent. A non-null entry that is not of
                // managed type File falls through both branches and does nothing.
                if (synchronizationEvent?.File is not { } siteEvent)
                {
                    // The event itself may be null here, so the success flag is read with the
                    // null-conditional operator and is then logged as null.
                    Logger.LogWarning("Synchronization event file is null. se.IsSucceeded: {IsSucceded}", synchronizationEvent?.IsSucceded);
                } 
                else if(siteEvent.ManagedType == ManagedFileSystemEntryType.File)
                {
                    // The record is reloaded from the repository by id, and that record, not the
                    // event's entry, is what the session manager receives.
                    File file = await _fileRepository.GetAsync(synchronizationEvent.File.Id);
                    // The success flag and exception are forwarded exactly as the event reported
                    // them.
                    await _emailBackupSessionManager.UpdatePstScheduleItemAsync(file, synchronizationEvent.IsSucceded, synchronizationEvent.Exception);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and then dropped, so the handler ends normally.
                Logger.LogError(ex, "Email backup upload handling failed!");
            }
            
        }
    }
}
