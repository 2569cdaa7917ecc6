/*
 * Exposes the email backup feature over HTTP, turning each request into a call on the email backup
 * service and returning the service's data, mapped to DTOs where needed. Every action builds a
 * service request through the email service's message factory, passing the controller itself,
 * awaits one or more service calls, and throws on a failed response inside a lambda handed to
 * TryApiResponseAsync from the base class. Actions that take file paths or ids first turn them
 * into FileSystemEntryReference objects for the current platform, using the discovery service's
 * object factory, because the add and remove service calls work on references rather than ids. The
 * file repository is used only to resolve database ids back to paths before removal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.APIService.Controllers
{
    /// <summary>
    /// The [controller] token takes the class name without its "Controller" suffix, so every route
    /// below starts with api/EmailBackup, for example GET api/EmailBackup/settings.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class EmailBackupController : ApiControllerBase
    {
        /// <summary>
        /// Dependencies supplied through the constructor and kept unchanged. The email service does
        /// the backup work, the discovery service only supplies the object factory and current
        /// platform used to build path references, and the repository maps file ids to stored
        /// paths.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IEmailBackupService _emailBackupService;
        private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;
        private readonly IDataEntityRepository<File, long> _fileRepository;

        public EmailBackupController(ILogger<EmailBackupController> logger, IMapper mapper, 
            IEmailBackupService emailBackupService, 
            IFileSystemDiscoveryService fileSystemDiscoveryService,
            IDataEntityRepository<File, long> fileRepository) : base(logger)
        {
            _mapper = mapper;
            _emailBackupService = emailBackupService;
            _fileSystemDiscoveryService = fileSystemDiscoveryService;
            _fileRepository = fileRepository;
        }

        [HttpGet("settings")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<EmailBackupSettings>>> GetEmailBackupSettingsAsync()
        {
            return await TryApiResponseAsync(async () => 
            {
                // The request carries no payload. Only the caller is attached through `this`.
                var serviceResponse = await _emailBackupService.GetEmailBackupSettingsAsync(
                    _emailBackupService.Context.MessageFactory.CreateServiceRequest(this));
                
                serviceResponse.ThrowIfFailed("Invalid response!");
                return serviceResponse.Data;
            });
        }

        [HttpPut("settings")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<EmailBackupSettings>>> SetEmailBackupSettingsAsync(
            [FromBody] EmailBackupSettings emailBackupSettingsDto)
        {
            return await TryApiResponseAsync(async () => 
            {
                // This request is reused for the read-back below, so the settings returned are
                // whatever the service holds after the update, not the body echoed back.
                var updateEmailBackupSettingsRequest = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, emailBackupSettingsDto);
                var updateResponse = await _emailBackupService.UpdateEmailBackupSettingsAsync(updateEmailBackupSettingsRequest);
                
                // This call also passes true, which the plain ThrowIfFailed used by the read-only
                // actions does not. Any exception stops the action before the read-back runs.
                updateResponse.ThrowIfFailedOrNot(true, "Invalid response!");

                var serviceResponse = await _emailBackupService.GetEmailBackupSettingsAsync(updateEmailBackupSettingsRequest);
                
                serviceResponse.ThrowIfFailed("Invalid response!");
                return serviceResponse.Data;
            });
        }

        [HttpGet("getfiles")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<IEnumerable<FileWithTransferStatusDto>>>> GetAvailableEmailFilesAsync([FromQuery] bool rediscover)
        {
            return await TryApiResponseAsync(async () => 
            {
                // One request object serves both the optional discovery call and the listing call
                // that follows.
                var findEmailFilesRequest = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this);

                // With rediscover=true the service searches for email files before listing them.
                // With false, the listing reflects whatever the service last found.
                if (rediscover)
                {
                    var findEmailFilesResponse = await _emailBackupService.FindEmailFilesAsync(
                            findEmailFilesRequest);
                
                    // The discovery response's data is ignored. Only its failure matters, and a
                    // failure aborts before the listing is read.
                    findEmailFilesResponse.ThrowIfFailed("Invalid response!");
                }
                
                var serviceResponse = await _emailBackupService.GetAvailableEmailFilesAsync(findEmailFilesRequest);
                
                serviceResponse.ThrowIfFailed("Invalid response!");
                return _mapper.Map<IEnumerable<FileWithTransferStatusDto>>(serviceResponse.Data);
            });
        }

        [HttpGet("getmonitoredfiles")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<IEnumerable<FileWithTransferStatusDto>>>> GetMonitoredEmailFilesAsync()
        {
            // Calls the options overload directly as a C# method, not over HTTP, so options is
            // never null here and all three include flags are set.
            return await GetMonitoredEmailFilesAsync(new FileTransferItemInformationOptions()
            {
                IncludeLocalFileInstance = true, 
                IncludeCloudFileInstance = true, 
                IncludeCloudFileVersions = true
            });
        }
        
        [HttpGet("getmonitoredfileslocalonly")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<IEnumerable<FileWithTransferStatusDto>>>> GetMonitoredEmailFilesWithoutCloudDataAsync()
        {
            // Same path as above, but only the local file instance is requested, leaving out cloud
            // instances and versions.
            return await GetMonitoredEmailFilesAsync(new FileTransferItemInformationOptions()
            {
                IncludeLocalFileInstance = true, 
                IncludeCloudFileInstance = false, 
                IncludeCloudFileVersions = false
            });
        }
        
        [HttpGet("getmonitoredfilescustom")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<IEnumerable<FileWithTransferStatusDto>>>> GetMonitoredEmailFilesAsync(
            FileTransferItemInformationOptions? options)
        {
            return await TryApiResponseAsync(async () => 
            {
                var serviceResponse = await _emailBackupService.GetMonitoredEmailFilesAsync(
                    _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, options ?? new FileTransferItemInformationOptions()
                    {
                        IncludeLocalFileInstance = true, 
                        IncludeCloudFileInstance = true, 
                        IncludeCloudFileVersions = true
                    }));
                
                serviceResponse.ThrowIfFailed("Invalid response!");
                // ToList forces the mapped sequence to be fully built inside the lambda, before
                // the result leaves the action.
                return _mapper.Map<IEnumerable<FileWithTransferStatusDto>>(serviceResponse.Data).ToList().AsEnumerable();
            });
        }

        [HttpGet("getmonitoredfileversions")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<IEnumerable<FileVersionDto>>>> GetMonitoredEmailFileVersionsAsync(long fileId)
        {
            return await TryApiResponseAsync(async () => 
            {
                // The file id is the whole payload. The service returns its versions, which are
                // mapped to FileVersionDto.
                var serviceResponse = await _emailBackupService.GetMonitoredEmailFileVersionsAsync(
                    _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, fileId));
                
                serviceResponse.ThrowIfFailed("Invalid response!");
                return _mapper.Map<IEnumerable<FileVersionDto>>(serviceResponse.Data).ToList().AsEnumerable();
            });
        }
        

        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> AddEmailFileToBackupListAsync([FromBody] FileDto fileDto)
        {
            // Only fileDto.Path is read. The reference is built for the platform the service
            // currently runs on.
            return await TryApiResponseAsync(async () => 
            {
                var fileSystemEntryReference = _fileSystemDiscoveryService.Context.ObjectFactory
                    .CreateFileSystemEntryReference(fileDto.Path, _fileSystemDiscoveryService.Context.Runtime.CurrentPlatform);

                // Wrapped in a one-element list so the single and bulk add routes share the same
                // service call and request shape.
                var fileSystemEntriesReferences = new List<FileSystemEntryReference>()
                {
                    fileSystemEntryReference
                };

                var request = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, fileSystemEntriesReferences);
                
                var serviceResponse = await _emailBackupService.AddMonitoredEmailFilesAsync(request);
                
                // The bool the service returns is sent back as the response data.
                serviceResponse.ThrowIfFailedOrNot(true, "Invalid response!");
                return serviceResponse.Data;
            });
        }

        [HttpPost("bulk")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> AddEmailFileToBackupListAsync([FromBody] IEnumerable<FileDto> filesDto)
        {
            return await TryApiResponseAsync(async () => 
            {
                // One reference per DTO, in input order. An empty body yields an empty list, which
                // still goes to the service because nothing here rejects it.
                var fileSystemEntriesReferences = new List<FileSystemEntryReference>();
                
                foreach (var fileDto in filesDto)
                {
                    fileSystemEntriesReferences.Add(_fileSystemDiscoveryService.Context.ObjectFactory
                        .CreateFileSystemEntryReference(fileDto.Path, _fileSystemDiscoveryService.Context.Runtime.CurrentPlatform));
                }
                
                var request = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, fileSystemEntriesReferences);
                
                var serviceResponse = await _emailBackupService.AddMonitoredEmailFilesAsync(request);
                
                serviceResponse.ThrowIfFailedOrNot(true, "Invalid response!");
                return serviceResponse.Data;
            });
        }        
        
        [HttpDelete("{fileId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> RemoveEmailFileFromBackupListAsync([FromRoute] long fileId)
        {
            // The service removes by path, so the stored File row is loaded first to recover its
            // path from the route id.
            return await TryApiResponseAsync(async () => 
            {
                var file = await _fileRepository.GetAsync(fileId);

                // A missing id throws before any request is built, so the service is never called
                // for it.
                file.ThrowIfNull("File not found!");

                var request = _emailBackupService.Context.MessageFactory
                    .CreateServiceRequest(this, new List<FileSystemEntryReference> {
                        _fileSystemDiscoveryService.Context.ObjectFactory.CreateFileSystemEntryReference(file.Path, _fileSystemDiscoveryService.Context.Runtime.CurrentPlatform)
                    });
                                
                var serviceResponse = await _emailBackupService.RemoveMonitoredEmailFilesAsync(request);
                
                serviceResponse.ThrowIfFailedOrNot(true, "Invalid response!");
                return serviceResponse.Data;
            });
        }

        [HttpDelete("bulk")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> RemoveEmailFileFromBackupListAsync([FromBody] IEnumerable<long> fileIds)
        {
            // Ids are looked up one at a time, one repository call each. For ids [5, 9] where 9 is
            // not stored, the loop throws on 9 and RemoveMonitoredEmailFilesAsync never runs, so
            // file 5 stays monitored too.
            return await TryApiResponseAsync(async () => 
            {
                var fileSystemEntriesReferences = new List<FileSystemEntryReference>();

                foreach (var fileId in fileIds)
                {
                    var file = await _fileRepository.GetAsync(fileId);

                    file.ThrowIfNull("File not found!");

                    fileSystemEntriesReferences.Add(
                        _fileSystemDiscoveryService.Context.ObjectFactory.CreateFileSystemEntryReference(file.Path, _fileSystemDiscoveryService.Context.Runtime.CurrentPlatform));
                }

                var request = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, fileSystemEntriesReferences);

                var serviceResponse = await _emailBackupService.RemoveMonitoredEmailFilesAsync(request);

                serviceResponse.ThrowIfFailedOrNot(true, "Invalid response!");

                return serviceResponse.Data;
            });
        }

        [HttpPost("runbackup")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> RunManualBackupAsync()
        {
            return await TryApiResponseAsync(async () => 
            {
                // Sends an empty id array as the payload, unlike runbackupfor, which forwards the
                // ids from the body. The lambda returns no value, so the action's response type
                // carries no data.
                var request = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, new long[] { });
                
                var serviceResponse = await _emailBackupService.BackupEmailFilesAsync(request);
                
                serviceResponse.ThrowIfFailed("Invalid response!");
            });
        }

        [HttpPost("runbackupfor")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> RunManualBackupAsync(
            [FromBody] long[] fileIds)
        {
            return await TryApiResponseAsync(async () => 
            {
                // The body's id array is passed through unchanged. Ids are not checked against the
                // repository here.
                var request = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, fileIds);
                
                var serviceResponse = await _emailBackupService.BackupEmailFilesAsync(request);
                
                // Uses the null-checking variant, whereas the no-argument run above uses
                // ThrowIfFailed.
                serviceResponse.ThrowIfFailedOrNull("Invalid response!");
            });
        }
        
        [HttpPost("download")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> DownloadEmailFilesAsync([FromBody] DownloadRequestDto downloadRequest)
        {
            return await TryApiResponseAsync(async () => 
            {
                // Wraps one file id and version number in a single-item set whose Location is the
                // requested destination. The service call accepts a set, but this route always
                // sends exactly one item.
                var metadata = new LocatedDomainItemSet<FileIdVersionPair>()
                {
                    Location = downloadRequest.Destination,
                    Items = new []{new FileIdVersionPair()
                    {
                        FileId = downloadRequest.FileId,
                        VersionNumber = downloadRequest.VersionNumber
                    }},
                };
                
                var request = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this, metadata);
    
                var serviceResponse = await _emailBackupService.DownloadEmailFilesAsync(request);
                
                serviceResponse.ThrowIfFailedOrNull("Invalid response!");
            });
        }

        [HttpGet("download")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<IEnumerable<FileTransferItemDto>>>> GetDownloadingEmailFilesAsync()
        {
            return await TryApiResponseAsync(async () => 
            {
                // The status request carries no payload. The returned transfer items are mapped to
                // FileTransferItemDto after the null-checking variant accepts the response.
                var request = _emailBackupService.Context.MessageFactory.CreateServiceRequest(this);
                var serviceResponse = await _emailBackupService.GetEmailFilesDownloadStatusAsync(request);
                
                serviceResponse.ThrowIfFailedOrNull("Invalid response!");

                return _mapper.Map<IEnumerable<FileTransferItemDto>>(serviceResponse.Data);
            });
        }
    }
}
