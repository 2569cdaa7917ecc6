/*
 * Wraps the heartbeat REST endpoints. Each method issues one GET or POST through the inherited
 * ApiClient against the "heartbeats" service path set in the constructor. It passes the shared
 * empty query-parameter collection and the base class's cancellation token, and returns the
 * deserialized contract unchanged. No mapping is applied, so callers receive the wire contracts
 * directly.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class HeartBeatApiClient : ApiClientBase, IHeartBeatApiClient
    {
        private readonly IMapper _mapper;

        /// <summary>
        /// The injected client is reconfigured here, before any call is made, so every relative
        /// path below resolves under the backup base address plus "heartbeats".
        /// </summary>
        public HeartBeatApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope, apiClient, config => config.HeartbeatApiServiceUri)
        {
            _mapper = mapper;
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "heartbeats";
        }

        public async Task<IEnumerable<HeartBeatResponseInfo>> GetHeartBeatsAsync()
        {
            var response = await ApiClient.GetAsync<IEnumerable<HeartBeatResponseInfo>>("", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            return response;
        }

        public async Task<IEnumerable<HeartBeatInfo>> GetMyHeartBeatsAsync()
        {
            var response = await ApiClient.GetAsync<IEnumerable<HeartBeatInfo>>("me/", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            return response;
        }
        
        public async Task<HeartBeatInfo> GetHeartBeatAsync(long id)
        {
            // Relative paths in this class end with a slash; for example, id 42 gives the relative
            // path "42/".
            var response = await ApiClient.GetAsync<HeartBeatInfo>($"{id}/", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            return response;
        }
        
        public async Task<HeartBeatSendResponseInfo> SendHeartBeatAsync(HeartBeatInfo heartBeat)
        {
            // The heartbeat is sent as the request body, and the empty relative path targets the
            // service root itself.
            var response = await ApiClient.PostAsync<HeartBeatSendResponseInfo, HeartBeatInfo>("", queryParameters: _emptyQueryParametersCollection, requestBody: heartBeat, ct: _cancellationTokenSource.Token);
            return response;
        }
    }
}
