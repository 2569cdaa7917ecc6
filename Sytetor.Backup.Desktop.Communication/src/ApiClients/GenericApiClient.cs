/*
 * Checks whether the backup server at Constants.ServerBase can be reached.
 * HasSytetorCloudServiceAccessAsync sends a GET through the shared IApiClient, while
 * IsServiceAccessibleAsync makes up to three raw HTTP requests with WebRequest. A ping helper for
 * general internet access follows the same three-attempt retry pattern.
 */
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using System.Net;
using System.Net.NetworkInformation;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class GenericApiClient : ApiClientBase, IGenericApiClient
{
    public GenericApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient) : base(lifetimeScope, apiClient, configure => configure.AuthenticationServiceUri)
    {
        this.ApiClient.BaseAddress = Constants.ServerBase;
        // With an empty ServiceUri, an empty relative path targets the server base address itself.
        this.ApiClient.ServiceUri = string.Empty;
    }
    
    public async Task<bool> HasSytetorCloudServiceAccessAsync()
    {
        // The request goes out without an access token or response wrapper and is retried up to 4
        // times, one second apart. Any non-null result counts as access.
        var result = await this.ApiClient.GetAsync<string>(string.Empty,
            this._emptyQueryParametersCollection,
            ct: this._cancellationTokenSource.Token,
            options =>
            {
                options.UseDataWrapper = false;
                options.AccessToken = string.Empty;
                options.NumberOfRetries = 4;
                options.RetryDelay = TimeSpan.FromSeconds(1);
            });

        return result != null;
    }
    
    /// <summary>
    /// A single static Ping instance is shared by every call to HasInternetConnection.
    /// </summary>
    private static readonly Ping Ping = new Ping();

    public async Task<bool> IsServiceAccessibleAsync()
    {
        return await HasSytetorConnection();
    }

    private static async Task<bool> HasInternetConnection()
    {
        var hasConnection = false;
        var retryNumber = 0;
        // The pre-increment allows attempts 1, 2 and 3, so the loop ends after three failures or
        // at the first success.
        while (!hasConnection && ++retryNumber <= 3)
        {
            try
            {
                var reply = await Ping.SendPingAsync("www.google.com", 3000);

                // A null reply or a status other than Success leaves the loop running. An
                // exception from the ping counts as a failed attempt.
                hasConnection = reply?.Status == IPStatus.Success;
            }
            catch
            {
                // ignored
            }
        }

        return hasConnection;
    }

    /// <summary>
    /// GetResponse runs synchronously, so the checks finish before the already-completed task is
    /// returned. A 4xx or 5xx reply throws a WebException, which the catch treats as a failed
    /// attempt.
    /// </summary>
    private static Task<bool> HasSytetorConnection()
    {
        var hasConnection = false;
        var retryNumber = 0;
        while (!hasConnection && ++retryNumber <= 3)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Constants.ServerBase);
                request.KeepAlive = false;
                request.Timeout = 3000;
                using var response = (HttpWebResponse)request.GetResponse();
                // Only a 200 status ends the loop as reachable, so another success code such as
                // 204 still counts as a failed attempt.
                hasConnection =response.StatusCode == HttpStatusCode.OK;
            }
            catch
            {
                // ignored
            }
        }

        return Task.FromResult(hasConnection);
    }
}
