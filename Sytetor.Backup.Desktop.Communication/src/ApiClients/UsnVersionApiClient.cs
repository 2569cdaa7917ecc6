/*
 * Creates and updates USN SQL version records on the backup service. It turns a domain file and a
 * request into an API contract, then maps the response back to FileVersionInfo through AutoMapper.
 * The constructor sets the base address and the "usn/sql/versions" service URI on the injected
 * client, so create targets the empty path and update targets a version id. Both calls set
 * ExceptionsHandledExternally.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class UsnVersionApiClient : ApiClientBase, IUsnVersionApiClient
{
    /// <summary>
    /// Converts the version response contract into FileVersionInfo for both methods.
    /// </summary>
    private readonly IMapper _mapper;

    public UsnVersionApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope,
        apiClient, (config => config.FileApiServiceUri))
    {
        apiClient.BaseAddress = Constants.BackupBaseAddress;
        apiClient.ServiceUri = "usn/sql/versions";
        _mapper = mapper;
    }

    public async Task<FileVersionInfo> CreateAsync(File file, DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest)
    {
        // A file without a cloud id is sent with FileId 0; StatusId is always 1 on creation, and
        // ChainId and NativeVersionNumber are copied from the request.
        var createUsnVersionContract = new UsnVersionCreateApiContract
        {
            FileId = file.CloudId ?? 0,
            RealLength = databaseBackupFileVersionCreateRequest.RealLength,
            Length = databaseBackupFileVersionCreateRequest.Length,
            StatusId = 1,
            NativeVersionNumber = databaseBackupFileVersionCreateRequest.NativeVersionNumber,
            ChainId = databaseBackupFileVersionCreateRequest.ChainId
        };
        // Posts to the service URI itself with no extra path and an empty query collection; the
        // response is mapped directly, with no null check here.
        var response = await ApiClient.PostAsync<UsnVersionReesponseApiContract, UsnVersionCreateApiContract>("",
            _emptyQueryParametersCollection, createUsnVersionContract, default, options => options.ExceptionsHandledExternally = true);
        return _mapper.Map<FileVersionInfo>(response);
    }


    public async Task<FileVersionInfo> UpdateAsync(File file, DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest)
    {
        // The request Id must be set: reading .Value on a null Id throws InvalidOperationException
        // before any call is made.
        var updateUsnVersionContract = new UsnVersionUpdateApiContract
        {
            Id = databaseBackupFileVersionCreateRequest.Id!.Value,
            FileId = file.CloudId ?? 0,
            RealLength = databaseBackupFileVersionCreateRequest.RealLength,
            Length = databaseBackupFileVersionCreateRequest.Length,
        };
        UsnVersionReesponseApiContract response = null;


        // With a null or empty ChainId the plain contract is sent without chain id or native
        // version number; otherwise the chain-aware contract carries both. E.g. ChainId "" takes
        // the first branch and "c1" the second, and either PUT targets the id as path, such as
        // "42" for Id 42.
        if (string.IsNullOrEmpty(databaseBackupFileVersionCreateRequest.ChainId))
        {
            response = await ApiClient.PutAsync<UsnVersionReesponseApiContract, UsnVersionUpdateApiContract>(
                $"{databaseBackupFileVersionCreateRequest.Id!.Value}",
                _emptyQueryParametersCollection, updateUsnVersionContract, default,
                options => options.ExceptionsHandledExternally = true);
        }
        else
        {
            var updateUsnVersionWithChainContract = new UsnVersionUpdateWithChainApiContract()
            {
                Id = databaseBackupFileVersionCreateRequest.Id!.Value,
                FileId = file.CloudId ?? 0,
                RealLength = databaseBackupFileVersionCreateRequest.RealLength,
                Length = databaseBackupFileVersionCreateRequest.Length,
                ChainId = databaseBackupFileVersionCreateRequest.ChainId,
                NativeVersionNumber = databaseBackupFileVersionCreateRequest.NativeVersionNumber
            };
            response = await ApiClient.PutAsync<UsnVersionReesponseApiContract, UsnVersionUpdateWithChainApiContract>(
                $"{databaseBackupFileVersionCreateRequest.Id!.Value}",
                _emptyQueryParametersCollection, updateUsnVersionWithChainContract, default,
                options => options.ExceptionsHandledExternally = true);

        }
        // Whichever branch ran, its response is mapped the same way.
        return _mapper.Map<FileVersionInfo>(response);
    }
}
