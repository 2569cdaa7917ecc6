using System.Net;
using System.Text.Json;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.APIService;

// Each controller's routes through the started agent (one for the whole collection), signed in
// with the cloud stand-in's user. The licence stand-in refuses, so the licence-gated modules stay
// inactive and their routes answer as the code does then.

[Collection("agent")]
public class ApplicationRoutesTests(AgentProcess agent)
{
    [Fact]
    public async Task SignedInAgentAnswersItsPolicySettingsFeaturesDashboardAndNotifications()
    {
        await agent.SignInAsync();

        var policy = await agent.JsonAsync(HttpMethod.Get, "application/policies");
        var settings = await agent.JsonAsync(HttpMethod.Get, "application/settings");
        var features = await agent.JsonAsync(HttpMethod.Get, "application/features");
        var dashboard = await agent.JsonAsync(HttpMethod.Get, "application/dashboard");
        var notifications = await agent.JsonAsync(HttpMethod.Get, "application/notifications");
        var afterDelete = await agent.JsonAsync(HttpMethod.Delete, "application/notifications/" + Guid.NewGuid());

        Assert.True(policy.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        // The controller never hands out the protection password.
        Assert.Equal("", policy.Json.Value.GetProperty("data").GetProperty("protectionPassword").GetString());
        Assert.True(settings.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.Equal(JsonValueKind.Object, settings.Json.Value.GetProperty("data").GetProperty("licenseInformation").ValueKind);
        Assert.Equal(HttpStatusCode.OK, features.Status);
        Assert.Equal(0, dashboard.Json!.Value.GetProperty("data").GetProperty("numberOfDatabasesBeingBackedUp").GetInt32());
        Assert.Equal(JsonValueKind.Array, notifications.Json!.Value.ValueKind);
        Assert.Equal(HttpStatusCode.OK, afterDelete.Status);
        Assert.Equal(JsonValueKind.Array, afterDelete.Json!.Value.ValueKind);
    }

    [Fact]
    public async Task LockedUserInterfaceStaysLockedAfterAWrongPasswordAndOpensWithThePolicysPassword()
    {
        var locked = await agent.JsonAsync(HttpMethod.Post, "application/lock");
        var stateLocked = await agent.JsonAsync(HttpMethod.Get, "application/state");
        var wrong = await agent.JsonAsync(HttpMethod.Post, "application/unlock", "\"wrong\"");
        var stateAfter = await agent.JsonAsync(HttpMethod.Get, "application/state");
        // The account policy sets no interface password: the empty one opens it.
        var right = await agent.JsonAsync(HttpMethod.Post, "application/unlock", "\"\"");
        var stateOpen = await agent.JsonAsync(HttpMethod.Get, "application/state");

        Assert.Equal(HttpStatusCode.OK, locked.Status);
        Assert.True(stateLocked.Json!.Value.GetProperty("isUserInterfaceLocked").GetBoolean());
        Assert.Equal(HttpStatusCode.InternalServerError, wrong.Status);
        Assert.Contains("Wrong password", wrong.Json!.Value.GetProperty("message").GetString());
        Assert.True(stateAfter.Json!.Value.GetProperty("isUserInterfaceLocked").GetBoolean());
        Assert.True(right.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.False(stateOpen.Json!.Value.GetProperty("isUserInterfaceLocked").GetBoolean());
    }

    [Fact]
    public async Task KnownUserProfileIsCreatedReadUpdatedAndDeleted()
    {
        var created = await agent.JsonAsync(HttpMethod.Post, "application/knownUser", JsonSerializer.Serialize(new { userName = "ann", userDomain = "office" }));
        var id = created.Json!.Value.GetProperty("data").GetProperty("id").GetInt64();
        var updated = await agent.JsonAsync(HttpMethod.Put, "application/knownUser", JsonSerializer.Serialize(new { id, userName = "ann2", userDomain = "office" }));
        var read = await agent.JsonAsync(HttpMethod.Get, $"application/knownUser/{id}");
        var deleted = await agent.JsonAsync(HttpMethod.Delete, $"application/knownUser/{id}");
        var list = await agent.JsonAsync(HttpMethod.Get, "application/knownUser");

        Assert.Equal(HttpStatusCode.OK, created.Status);
        Assert.Equal("ann2", updated.Json!.Value.GetProperty("data").GetProperty("userName").GetString());
        Assert.Equal("ann2", read.Json!.Value.GetProperty("data").GetProperty("userName").GetString());
        Assert.True(deleted.Json!.Value.GetProperty("data").GetBoolean());
        Assert.DoesNotContain(list.Json!.Value.GetProperty("data").EnumerateArray(), user => user.GetProperty("id").GetInt64() == id);
    }

    [Fact]
    public async Task StopAndStartChangeTheApplicationStatus()
    {
        await agent.SignInAsync();
        var stop = await agent.JsonAsync(HttpMethod.Post, "application/stop");
        var stopped = await agent.JsonAsync(HttpMethod.Get, "application/state");
        var start = await agent.JsonAsync(HttpMethod.Post, "application/start");
        var started = await agent.JsonAsync(HttpMethod.Get, "application/state");

        Assert.True(stop.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.Equal("StoppedDueUserRequest", stopped.Json!.Value.GetProperty("status").GetString());
        Assert.True(start.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.NotEqual("StoppedDueUserRequest", started.Json!.Value.GetProperty("status").GetString());
        // The start runs on: the other tests sign in again once it has settled.
        for (var waited = 0; waited < 100 && (await agent.JsonAsync(HttpMethod.Get, "application/state")).Json!.Value.GetProperty("status").GetString() == "Initializing"; waited++)
            await Task.Delay(200);
    }

    [Fact]
    public async Task CloudBackedRoutesAnswerThroughTheStandIn()
    {
        await agent.SignInAsync();

        var refresh = await agent.JsonAsync(HttpMethod.Post, "application/refresh");
        var forgot = await agent.JsonAsync(HttpMethod.Post, "application/forgotpassword", JsonSerializer.Serialize(new { email = Share.CloudStandIn.User }));
        var helpMenu = await agent.JsonAsync(HttpMethod.Get, "application/helpMenu");
        var helpSend = await agent.JsonAsync(HttpMethod.Post, "application/helpSend", JsonSerializer.Serialize(new { subject = "s", message = "m" }));
        var token = await agent.JsonAsync(HttpMethod.Get, "application/cloudServiceToken");
        var task = await agent.JsonAsync(HttpMethod.Post, "application/managementTask", "{}");

        Assert.True(refresh.Json!.Value.GetProperty("data").GetBoolean());
        Assert.Equal("succeeded", forgot.Json!.Value.GetProperty("message").GetString());
        Assert.True(helpMenu.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.True(helpSend.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.True(token.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.True(task.Json!.Value.GetProperty("isSuccessful").GetBoolean());
    }

    [Fact]
    public async Task UserFoldersAndInstantStatusAreAnsweredAndWindowsOnlyRoutesRefuse()
    {
        var folders = await agent.JsonAsync(HttpMethod.Get, "application/user/knownfolders");
        var instant = await agent.JsonAsync(HttpMethod.Get, "application/instantstatus?entryPath=" + Uri.EscapeDataString(Path.GetTempPath()));
        var update = await agent.JsonAsync(HttpMethod.Get, "application/update");
        var shell = await agent.JsonAsync(HttpMethod.Post, "application/shellex?enabled=false");

        Assert.Equal(5, folders.Json!.Value.GetProperty("data").EnumerateObject().First().Value.GetArrayLength());
        Assert.Equal(JsonValueKind.Number, instant.Json!.Value.ValueKind);
        // The update path and the shell extension's registration exist on Windows only.
        Assert.Equal(HttpStatusCode.Unauthorized, update.Status);
        Assert.Contains("not supported on the operating system", update.Json!.Value.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, shell.Status);
        Assert.False(shell.Json!.Value.GetProperty("isSuccessful").GetBoolean());
    }
}

[Collection("agent")]
public class InstallationsRoutesTests(AgentProcess agent)
{
    [Fact]
    public async Task WithoutAnInstallationTheRoutesAnswerNoneAndRefuseTheLocalUserNameAndDeletion()
    {
        await agent.SignInAsync();

        var active = await agent.JsonAsync(HttpMethod.Get, "installations/active");
        var current = await agent.JsonAsync(HttpMethod.Get, "installations/current");
        var folders = await agent.JsonAsync(HttpMethod.Get, "installations/folders");
        var userName = await agent.JsonAsync(HttpMethod.Put, "installations/localUsername", "\"root\"");
        var delete = await agent.JsonAsync(HttpMethod.Delete, "installations");

        Assert.False(active.Json!.Value.GetProperty("data").GetBoolean());
        Assert.Equal(JsonValueKind.Null, current.Json!.Value.GetProperty("data").ValueKind);
        // The account's cloud folders: the stand-in is shared by the run, so other tests' folders may stand there.
        Assert.Equal(JsonValueKind.Array, folders.Json!.Value.GetProperty("data").ValueKind);
        Assert.Equal(HttpStatusCode.InternalServerError, userName.Status);
        Assert.Equal("No active installation found!", userName.Json!.Value.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, delete.Status);
        Assert.Equal("There is already no active installation!", delete.Json!.Value.GetProperty("message").GetString());
    }
}

[Collection("agent")]
public class FolderAndFileRoutesTests(AgentProcess agent)
{
    [Fact]
    public async Task FolderTaskListsAndUploadVerificationAnswer()
    {
        var verifyOn = await agent.SendAsync(HttpMethod.Post, "backup/folders/verifyUpload");
        var verifyOff = await agent.SendAsync(HttpMethod.Delete, "backup/folders/verifyUpload");
        var restores = await agent.JsonAsync(HttpMethod.Get, "backup/folders/restore-tasks");
        var reinstalls = await agent.JsonAsync(HttpMethod.Get, "backup/folders/reinstall-tasks");
        var exclude = await agent.JsonAsync(HttpMethod.Post, "backup/folders/999999/exclude");

        Assert.Equal(HttpStatusCode.NoContent, verifyOn.Status);
        Assert.Equal(HttpStatusCode.NoContent, verifyOff.Status);
        Assert.Empty(restores.Json!.Value.EnumerateArray());
        Assert.Empty(reinstalls.Json!.Value.EnumerateArray());
        // An unknown folder is not excluded.
        Assert.False(exclude.Json!.Value.GetProperty("data").GetBoolean());
    }

    [Fact]
    public async Task FilesArePagedAndAnUnknownFileHasNoVersionsAndIsNotReverted()
    {
        var files = await agent.JsonAsync(HttpMethod.Get, "backup/files?page=1&perPage=20");
        var versions = await agent.SendAsync(HttpMethod.Get, "backup/files/999999/versions");
        var revert = await agent.JsonAsync(HttpMethod.Post, "backup/files/999999/revert/1");

        Assert.Equal(20, files.Json!.Value.GetProperty("paginationInfo").GetProperty("perPage").GetInt32());
        Assert.Equal(JsonValueKind.Array, files.Json.Value.GetProperty("files").ValueKind);
        // The controller checks no id: the file manager's failure on an unknown file ends the request.
        Assert.Equal(HttpStatusCode.InternalServerError, versions.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, revert.Status);
        Assert.Equal("failed to revert", revert.Json!.Value.GetProperty("message").GetString());
    }

    [Fact]
    public async Task DebugFilesystemRouteCreatesTheFileItDescribesInsideAMonitoredFolderOnly()
    {
        await agent.SignInAsync();
        var folder = Directory.CreateTempSubdirectory("agent-fs-test-").FullName;
        var added = await agent.JsonAsync(HttpMethod.Post, "backup/folders", JsonSerializer.Serialize(new { path = folder }));
        var target = Path.Combine(folder, "new", "made.bin");
        var outside = Path.Combine(folder + "-outside", "made.bin");
        string Actions(string path) => JsonSerializer.Serialize(new[] { new { actions = new[] { new { actionType = 0, entryType = 1, source = path, contentAmount = 10 } } } });

        var refused = await agent.JsonAsync(HttpMethod.Post, "backup/files/fs_test", Actions(outside));
        var fs = await agent.JsonAsync(HttpMethod.Post, "backup/files/fs_test", Actions(target));
        for (var waited = 0; waited < 50 && !File.Exists(target); waited++) await Task.Delay(100);
        var file = await agent.JsonAsync(HttpMethod.Post, "backup/files/file_test", "{\"DeleteFileId\":999999,\"SyncFileId\":999999}");
        var date = await agent.JsonAsync(HttpMethod.Post, "databasebackup/datetest", "\"2026-01-02T03:04:05+02:00\"");

        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.False(Directory.Exists(folder + "-outside"));
        Assert.Equal(HttpStatusCode.OK, fs.Status);
        Assert.Equal(10, new FileInfo(target).Length);
        Assert.Equal(HttpStatusCode.OK, file.Status);
        Assert.Equal(new DateTime(2026, 1, 2, 1, 4, 5, DateTimeKind.Utc), date.Json!.Value.GetProperty("data").GetDateTime().ToUniversalTime());
        await agent.SendAsync(HttpMethod.Delete, "backup/folders/" + added.Json!.Value.GetProperty("id").GetInt64());
        Directory.Delete(folder, true);
    }
}

[Collection("agent")]
public class ModuleRoutesTests(AgentProcess agent)
{
    [Fact]
    public async Task SynchronizationIsIdleStartsAndHasAHistory()
    {
        var status = await agent.JsonAsync(HttpMethod.Get, "synchronization/status");
        var history = await agent.JsonAsync(HttpMethod.Get, "synchronization/history");
        var start = await agent.SendAsync(HttpMethod.Get, "synchronization/start");

        Assert.False(string.IsNullOrEmpty(status.Json!.Value.GetProperty("status").GetString()));
        Assert.Equal(JsonValueKind.Array, history.Json!.Value.ValueKind);
        Assert.Equal("started", start.Body);
    }

    [Fact]
    public async Task RansomwareDetectionReportsNothingDetectedBeforeAndAfterSuppressing()
    {
        var status = await agent.JsonAsync(HttpMethod.Get, "rwdetection/status");
        var suppressed = await agent.JsonAsync(HttpMethod.Put, "rwdetection/supress");

        Assert.False(status.Json!.Value.GetProperty("detected").GetBoolean());
        Assert.False(suppressed.Json!.Value.GetProperty("detected").GetBoolean());
    }

    [Fact]
    public async Task ArchiveListsItsFoldersAndFailsForAnUnknownArchive()
    {
        await agent.SignInAsync();

        var folders = await agent.JsonAsync(HttpMethod.Get, "archive/folders");
        var status = await agent.SendAsync(HttpMethod.Get, "archive/status?archiveId=999999");

        Assert.Equal(JsonValueKind.Array, folders.Json!.Value.ValueKind);
        Assert.Equal(HttpStatusCode.InternalServerError, status.Status);
    }

    [Fact]
    public async Task ShareCreatedThroughTheAgentIsListedAsMineUntilCancelledAndAWrongListTypeIsRefused()
    {
        await agent.SignInAsync();

        var created = await agent.JsonAsync(HttpMethod.Post, "share", JsonSerializer.Serialize(new { itemId = 1, itemType = "file", shareType = "link" }));
        var mine = await agent.JsonAsync(HttpMethod.Get, "share/files?type=byMe");
        var toMe = await agent.JsonAsync(HttpMethod.Get, "share/files?type=toMe");
        var wrong = await agent.JsonAsync(HttpMethod.Get, "share/files?type=other");
        var id = created.Json!.Value.GetProperty("id").GetInt64();
        var relation = await agent.JsonAsync(HttpMethod.Post, "share/relation", JsonSerializer.Serialize(new { shareId = id, relationType = "user", relationId = new[] { 2L } }));
        var cancelled = await agent.JsonAsync(HttpMethod.Delete, $"share/files/{id}");
        var mineAfter = await agent.JsonAsync(HttpMethod.Get, "share/files?type=byMe");

        Assert.Contains(mine.Json!.Value.EnumerateArray(), share => share.GetProperty("id").GetInt64() == id);
        Assert.True(cancelled.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.DoesNotContain(mineAfter.Json!.Value.EnumerateArray(), share => share.GetProperty("id").GetInt64() == id);
        Assert.DoesNotContain(toMe.Json!.Value.EnumerateArray(), share => share.GetProperty("id").GetInt64() == id);
        Assert.True(relation.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.Equal(HttpStatusCode.InternalServerError, wrong.Status);
        Assert.Equal("You sent the wrong type of request!", wrong.Json!.Value.GetProperty("message").GetString());
    }

    [Fact]
    public async Task EmailBackupAnswersItsSettingsAndRefusesAddsInAutomaticModeAndUnknownFiles()
    {
        await agent.SignInAsync();

        var settings = await agent.JsonAsync(HttpMethod.Get, "emailbackup/settings");
        var add = await agent.JsonAsync(HttpMethod.Post, "emailbackup", JsonSerializer.Serialize(new { path = Path.Combine(Path.GetTempPath(), "mail.pst") }));
        var remove = await agent.JsonAsync(HttpMethod.Delete, "emailbackup/999999");
        var run = await agent.JsonAsync(HttpMethod.Post, "emailbackup/runbackup");
        var downloads = await agent.JsonAsync(HttpMethod.Get, "emailbackup/download");
        var monitored = await agent.JsonAsync(HttpMethod.Get, "emailbackup/getmonitoredfiles");

        Assert.Equal("Auto", settings.Json!.Value.GetProperty("data").GetProperty("emailBackupModeName").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, add.Status);
        Assert.Contains("set to Automatic", add.Json!.Value.GetProperty("message").GetString());
        Assert.Equal("File not found!", remove.Json!.Value.GetProperty("message").GetString());
        Assert.True(run.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        Assert.Empty(downloads.Json!.Value.GetProperty("data").EnumerateArray());
        Assert.True(monitored.Json!.Value.GetProperty("isSuccessful").GetBoolean());
    }
}

[Collection("agent")]
public class DatabaseBackupRoutesTests(AgentProcess agent)
{
    private static readonly string ClosedServer = JsonSerializer.Serialize(new { databaseType = 2, serverAddress = "127.0.0.1:1", userName = "u", password = "p" });

    [Fact]
    public async Task ConnectionToAClosedServerOrWithoutABodyFails()
    {
        var closed = await agent.JsonAsync(HttpMethod.Post, "databasebackup/testconnection", ClosedServer);
        var empty = await agent.JsonAsync(HttpMethod.Post, "databasebackup/testconnection", "");

        Assert.Equal(HttpStatusCode.InternalServerError, closed.Status);
        Assert.Equal("Couldn't connect to database!", closed.Json!.Value.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, empty.Status);
        Assert.False(empty.Json!.Value.GetProperty("isSuccessful").GetBoolean());
    }

    [Fact]
    public async Task TaskRoutesListNoneRefuseUnknownTasksAndCreationWithoutLicenceAndTakeADownloadRequest()
    {
        await agent.SignInAsync();

        var tasks = await agent.JsonAsync(HttpMethod.Get, "databasebackup/task");
        var unknown = await agent.JsonAsync(HttpMethod.Get, "databasebackup/task/999999");
        var run = await agent.JsonAsync(HttpMethod.Post, "databasebackup/task/999999/run");
        var history = await agent.JsonAsync(HttpMethod.Get, "databasebackup/task/history?page=1&perPage=10");
        var status = await agent.JsonAsync(HttpMethod.Get, "databasebackup/task/status");
        var downloads = await agent.JsonAsync(HttpMethod.Get, "databasebackup/database/download/");
        var created = await agent.JsonAsync(HttpMethod.Post, "databasebackup/task",
            $"{{\"taskName\":\"nightly\",\"databaseConnectionInfo\":{ClosedServer},\"databasesToBackup\":[],\"scheduleInfo\":{{}}}}");
        // A version of a database with no local record is answered per item, not as a failure.
        var download = await agent.JsonAsync(HttpMethod.Post, "databasebackup/database/download",
            JsonSerializer.Serialize(new { downloadFolder = Path.GetTempPath(), databasesToDownload = new[] { new { databaseId = 999999, versionNumber = 1 } } }));

        Assert.Empty(tasks.Json!.Value.EnumerateArray());
        Assert.Equal("Database backup task not found!", unknown.Json!.Value.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, run.Status);
        Assert.Equal(10, history.Json!.Value.GetProperty("paginationInfo").GetProperty("perPage").GetInt32());
        Assert.Empty(status.Json!.Value.EnumerateArray());
        Assert.Empty(downloads.Json!.Value.GetProperty("data").EnumerateArray());
        Assert.Equal(HttpStatusCode.InternalServerError, created.Status);
        Assert.Contains("Inappropriate license type", created.Json!.Value.GetProperty("message").GetString());
        Assert.True(download.Json!.Value.GetProperty("isSuccessful").GetBoolean());
    }

    [Fact]
    public async Task UsnTaskRoutesRefuseUnknownTasks()
    {
        var tasks = await agent.JsonAsync(HttpMethod.Get, "usndatabasebackup/task");
        var unknown = await agent.JsonAsync(HttpMethod.Get, "usndatabasebackup/task/999999");
        var deleted = await agent.JsonAsync(HttpMethod.Delete, "usndatabasebackup/task/999999");
        var history = await agent.JsonAsync(HttpMethod.Get, "usndatabasebackup/task/999999/history");
        // A bulk delete without an id list fails in the service.
        var bulk = await agent.JsonAsync(HttpMethod.Post, "usndatabasebackup/task/bulkDelete", "{}");

        Assert.Empty(tasks.Json!.Value.EnumerateArray());
        Assert.Equal("Database backup task not found!", unknown.Json!.Value.GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, deleted.Status);
        Assert.Empty(history.Json!.Value.GetProperty("usnDatabaseBackupItemHistoryDto").EnumerateArray());
        Assert.False(bulk.Json!.Value.GetProperty("isSuccessful").GetBoolean());
    }

    [Fact]
    public async Task UsnRestoreOrderIsRecordedAndListedWithItsItem()
    {
        // A browse restore attaches database files already on the server: both must exist.
        var mdf = Path.Combine(Path.GetTempPath(), $"agent-restore-{Guid.NewGuid():N}.mdf");
        File.WriteAllText(mdf, "");
        File.WriteAllText(mdf.Replace(".mdf", "_log.ldf"), "");
        var order = JsonSerializer.Serialize(new { type = 1, serverAddress = "127.0.0.1,1", userName = "sa", password = "p", items = new[] { new { fileId = 1, mdfPath = mdf } } });

        var started = await agent.JsonAsync(HttpMethod.Post, "usndatabasebackup/restore", order);
        JsonElement restores = default;
        for (var waited = 0; waited < 50; waited++, await Task.Delay(100))
            if ((restores = (await agent.JsonAsync(HttpMethod.Get, "usndatabasebackup/restores")).Json!.Value.GetProperty("data")).GetArrayLength() > 0) break;

        Assert.True(started.Json!.Value.GetProperty("isSuccessful").GetBoolean());
        var listed = Assert.Single(restores.EnumerateArray(), restore => restore.GetProperty("restoreOrderItems")[0].GetProperty("mdfPath").GetString() == mdf);
        Assert.Equal("Browse", listed.GetProperty("typeText").GetString());
        Assert.Equal(1, listed.GetProperty("totalDbCount").GetInt32());
        File.Delete(mdf);
        File.Delete(mdf.Replace(".mdf", "_log.ldf"));
    }
}
