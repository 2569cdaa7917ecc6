using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.APIService;

/// <summary>
/// The agent as a user starts it: the built program (the APIService's output) in its own process, with
/// SYTETOR_CLOUD_BASE_URL pointing at the shared cloud stand-in. It listens on localhost:6799.
/// </summary>
public sealed class AgentProcess : IDisposable
{
    public static readonly string ProgramFolder = FindProgramFolder();
    public readonly HttpClient Http = new() { BaseAddress = new Uri("http://localhost:6799/api/"), Timeout = TimeSpan.FromSeconds(120) };
    private readonly Process _process;

    public AgentProcess() : this(true) { }

    /// <summary>Starts the agent; on the workspace as it stands when newWorkspace is false.</summary>
    internal AgentProcess(bool newWorkspace)
    {
        // A first start, as a new user has it: the other parts' tests leave their data in the
        // shared workspace database.
        if (newWorkspace) CoreContainer.DeleteDatabases();
        _process = Start();
        _process.BeginErrorReadLine();
        for (var waited = 0; waited < 1200; waited++, Thread.Sleep(100))
        {
            if (_process.HasExited) throw new InvalidOperationException("The agent exited with code " + _process.ExitCode);
            try { using var client = new TcpClient("localhost", 6799); return; }
            catch (SocketException) { }
        }
        _process.Kill(true);
        throw new InvalidOperationException("The agent did not listen on localhost:6799.");
    }

    public static Process Start()
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", "Sytetor.Backup.Desktop.APIService.dll")
        {
            WorkingDirectory = ProgramFolder,
            Environment = { ["SYTETOR_CLOUD_BASE_URL"] = Share.CloudStandIn.BaseUrl },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Its log is not needed; reading it keeps the pipes from filling.
        process.BeginOutputReadLine();
        return process;
    }

    public async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod method, string route, string? json = null)
    {
        using var request = new HttpRequestMessage(method, route);
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>Sends a request and parses the JSON body (null when the body is empty or plain text).</summary>
    public async Task<(HttpStatusCode Status, JsonElement? Json, string Body)> JsonAsync(HttpMethod method, string route, string? json = null)
    {
        var (status, body) = await SendAsync(method, route, json);
        try { return (status, JsonDocument.Parse(body).RootElement, body); }
        catch (JsonException) { return (status, null, body); }
    }

    /// <summary>Signs in the stand-in's user once; the agent keeps the sign-in for the later tests.</summary>
    public Task SignInAsync() => _signIn ??= SendAsync(HttpMethod.Post, "application/authenticate",
        JsonSerializer.Serialize(new { email = Share.CloudStandIn.User, password = Share.CloudStandIn.Password }));

    private Task? _signIn;

    public void Dispose()
    {
        Http.Dispose();
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
    }

    private static string FindProgramFolder()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Sytetor.Backup.Desktop.sln"))) root = Path.GetDirectoryName(root)!;
        return Path.Combine(root, "Sytetor.Backup.Desktop.APIService", "bin", "Debug", "net10.0");
    }
}

/// <summary>
/// One started agent for every test class that talks to it: they share its port. It runs apart from
/// the other parts' tests, as it starts from a new workspace database that they use too.
/// </summary>
[CollectionDefinition("agent", DisableParallelization = true)]
public class AgentCollection : ICollectionFixture<AgentProcess>;

[Collection("agent")]
public class AgentProgramTests
{
    private readonly AgentProcess _agent;

    public AgentProgramTests(AgentProcess agent) => _agent = agent;

    [Fact]
    public async Task StartedAgentAnswersItsStateAndHoldsItsWorkspaceDatabase()
    {
        var (status, body) = await _agent.SendAsync(HttpMethod.Get, "application/state");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(string.IsNullOrEmpty(JsonDocument.Parse(body).RootElement.GetProperty("status").GetString()));
        // The workspace is ProgramData/OrganizationName/ProductNameNormalized of the program's appsettings.json.
        var workspace = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sytetor", "SytetorBackup");
        Assert.True(File.Exists(Path.Combine(workspace, "Data", "CloudBackup.App.db")));
    }

    [Fact]
    public async Task AuthenticateSignsInTheStandInUserAndRefusesAWrongPassword()
    {
        var wrong = await _agent.SendAsync(HttpMethod.Post, "application/authenticate",
            JsonSerializer.Serialize(new { email = Share.CloudStandIn.User, password = "wrong" }));
        var right = await _agent.SendAsync(HttpMethod.Post, "application/authenticate",
            JsonSerializer.Serialize(new { email = Share.CloudStandIn.User, password = Share.CloudStandIn.Password }));

        Assert.Equal(HttpStatusCode.Forbidden, wrong.Status);
        Assert.Equal(HttpStatusCode.OK, right.Status);
    }

    [Fact]
    public async Task LicenceRoutesAnswerThatThereIsNoLicence()
    {
        var licences = await _agent.SendAsync(HttpMethod.Get, "application/license");
        var providers = await _agent.JsonAsync(HttpMethod.Get, "application/licenseProviders");
        var ownerDetails = await _agent.SendAsync(HttpMethod.Post, "application/licenseOwnerDetails",
            JsonSerializer.Serialize(new { licenseProvider = 0, masterKey = "key", secondaryKey = "key" }));

        Assert.Equal(HttpStatusCode.OK, licences.Status);
        Assert.Empty(JsonDocument.Parse(licences.Body).RootElement.GetProperty("data").EnumerateArray());
        Assert.Equal(HttpStatusCode.OK, providers.Status);
        Assert.Empty(providers.Json!.Value.GetProperty("data").EnumerateArray());
        Assert.Equal(HttpStatusCode.InternalServerError, ownerDetails.Status);
        Assert.False(JsonDocument.Parse(ownerDetails.Body).RootElement.GetProperty("isSuccessful").GetBoolean());
    }

    [Fact]
    public async Task EmptyBodyGetsTheControllersFailureAnswer()
    {
        var (status, body) = await _agent.SendAsync(HttpMethod.Post, "application/licenseOwnerDetails", "");

        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.False(JsonDocument.Parse(body).RootElement.GetProperty("isSuccessful").GetBoolean());
    }

    [Fact]
    public async Task AddressBookCreatedThroughTheAgentIsFoundByItsType()
    {
        await _agent.SignInAsync();
        var created = await _agent.SendAsync(HttpMethod.Post, "share/addressbooks",
            JsonSerializer.Serialize(new { bookType = "public", name = "Ann", email = "ann@example.local", phone = "1" }));
        var found = await _agent.SendAsync(HttpMethod.Post, "share/addressbooks/search",
            JsonSerializer.Serialize(new { type = new[] { "Public" }, search = "Ann" }));

        Assert.Equal(HttpStatusCode.OK, created.Status);
        Assert.Equal("Public", JsonDocument.Parse(created.Body).RootElement.GetProperty("bookType").GetString());
        Assert.Contains(JsonDocument.Parse(found.Body).RootElement.EnumerateArray(),
            book => book.GetProperty("email").GetString() == "ann@example.local");
    }

    [Fact]
    public void SecondInstanceIsRefusedWhileTheAgentRuns()
    {
        using var second = AgentProcess.Start();
        var error = second.StandardError.ReadToEnd();

        Assert.True(second.WaitForExit(60_000));
        Assert.Contains("is already running", error);
    }
}

/// <summary>
/// The agent on a workspace whose stored sign-in the cloud refuses. It starts apart from the shared agent
/// (one agent at a time holds the port) and restarts the cloud stand-in, which then knows no token.
/// </summary>
[CollectionDefinition("agent with a refused sign-in", DisableParallelization = true)]
public class RefusedSignInCollection;

[Collection("agent with a refused sign-in")]
public class AgentRefusedSignInTests
{
    [Fact]
    public async Task AgentWhoseStoredTokenTheCloudRefusesStartsAnswersItsStateAndSignsInAgain()
    {
        var signIn = JsonSerializer.Serialize(new { email = Share.CloudStandIn.User, password = Share.CloudStandIn.Password });
        var cloud = new Communication.CloudStandIn();
        using (var first = new AgentProcess())
        {
            Assert.Equal(HttpStatusCode.OK, (await first.SendAsync(HttpMethod.Post, "application/authenticate", signIn)).Status);
            // A token that expires within ten days is renewed by a status refresh that checks the cloud
            // (every third one), and the renewed token is stored.
            for (var refreshes = 0; !HasStoredToken(); refreshes++)
            {
                Assert.True(refreshes < 6, "The agent stored no token.");
                await first.SendAsync(HttpMethod.Post, "application/refresh");
            }
        }
        cloud.Start();

        using var agent = new AgentProcess(newWorkspace: false);
        var state = await agent.JsonAsync(HttpMethod.Get, "application/state");
        var again = await agent.SendAsync(HttpMethod.Post, "application/authenticate", signIn);
        var signedIn = await agent.JsonAsync(HttpMethod.Get, "application/state");

        Assert.Equal(HttpStatusCode.OK, state.Status);
        Assert.False(string.IsNullOrEmpty(state.Json!.Value.GetProperty("status").GetString()));
        Assert.Equal(HttpStatusCode.OK, again.Status);
        Assert.Equal(Share.CloudStandIn.User, signedIn.Json!.Value.GetProperty("currentUsername").GetString());
    }

    private static bool HasStoredToken()
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Join(Desktop.Interoperability.Domains.Common.IRuntimeInfo.WorkspacePathS, "Data", "CloudBackup.App.db"));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Configuration WHERE Key LIKE '%TOKENCONFIGURATION%'";
        return (long)command.ExecuteScalar()! > 0;
    }
}
