// CloudService: a stand-in for the cloud back end that every backup job ends at, i.e. the
// services behind the base addresses in Communication/Constants and
// CommunicationServiceConfiguration (security sign-in, product/v1 backup API, organization,
// notification, stream, USN stream, DMS, licence validation, public stream). The real service
// can't be had, so this small local HTTP server on 127.0.0.1 takes its place. Everything is
// kept in memory while it runs:
//  - records: a POST to a collection stores the body and gives it an id, GET lists or returns
//    what was stored, PUT replaces the fields it carries, DELETE marks a record deleted (it
//    leaves the lists, GET by id shows deletedAt, DELETE .../restore brings it back);
//  - uploaded streams (single part, multi part, signatures, USN parts and metadata) are kept
//    as bytes and the downloads return the same bytes; file versions are dated and listed per file;
//  - a share keeps its item with the item's details and its relations (a relation request adds
//    to them), each naming the signed-in user who made it; its link is its own link route, which
//    answers the share; an address book without a name is refused;
//  - an archive keeps the first folder stored for it, the folder it was made for, and each of its
//    folders is listed with its archive;
//  - sign-in accepts only the user and password it was started with; others are refused;
//  - licence reads and licence validation always refuse: no valid licence is ever returned;
//  - the organization starts with no settings of its own and one default policy, the signed-in user's.
// All base addresses point at this one host, so each service keeps its own path prefix.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

string? Opt(string name, string env)
{
    var i = Array.IndexOf(args, "--" + name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env);
}

var user = Opt("user", "CLOUD_STUB_USER");
var password = Opt("password", "CLOUD_STUB_PASSWORD");
if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
{
    Console.Error.WriteLine("usage: CloudService --user EMAIL --password PASSWORD [--port 6800] [--token-ttl SECONDS]\n" +
                            "   or: CLOUD_STUB_USER, CLOUD_STUB_PASSWORD, CLOUD_STUB_PORT, CLOUD_STUB_TOKEN_TTL");
    return 2;
}
var port = int.Parse(Opt("port", "CLOUD_STUB_PORT") ?? "6800");
var tokenTtl = int.Parse(Opt("token-ttl", "CLOUD_STUB_TOKEN_TTL") ?? "3600");
var baseUrl = $"http://127.0.0.1:{port}";

// Route table: the collections and single documents each service keeps (longest prefix wins).
string[] collections =
[
    "product/v1/folders", "product/v1/files", "product/v1/versions", "product/v1/installations",
    "product/v1/heartbeats", "product/v1/policies", "product/v1/policies/folders", "product/v1/settings",
    "product/v1/unfollow-folders", "product/v1/archives", "product/v1/archives/folders", "product/v1/archives/files",
    "product/v1/sql/files", "product/v1/sql/versions", "product/v1/sql/schedules/tasks",
    "product/v1/sql/db-backup/tasks", "product/v1/sql/db-backup/items", "product/v1/sql/histories",
    "product/v1/schedules/tasks", "product/v1/usn/sql/files", "product/v1/usn/sql/versions",
    "product/v1/usn/sql/files/items", "product/v1/pst/files", "product/v1/pst/versions",
    "product/v1/pst/schedule-items", "product/v1/shares", "product/v1/shares/relations",
    "product/v1/ransomwareExtensions", "product/v1/ransomwareExtensions/ransomwareDetected",
    "product/v1/ransomwareExtensions/ransomwareRemoved", "product/v1/file_extensions",
    "product/v1/logs/bulkStore", "product/v1/file-exception-logs", "product/v1/resets",
    "product/v1/management/maintenance", "product/v1/management/restart",
    "organization/v1/address_books", "organization/v1/organizations/helpSend",
    "notification/v1/file-exception-log", "public-stream/v1/objects"
];
string[] documents =
[
    "security/v1/agent/secret", "product/v1/installations/feature_list", "product/v1/installations/version",
    "product/v1/users/me/policy", "product/v1/organization-settings/my-setting",
    "organization/v1/organizations/helpMenu", "product/v1/pst/schedule/complete", "organization/v1/me"
];
string[] licenceRoutes = ["product/v1/licenses", "dms/v1/licenses", "organization/v1/setup", "organization/v1/advance-the-process"];
string[] otherSignIns = ["organization/v1/automation-installation"];
string[] usnFileCollections = ["product/v1/usn/sql/files"];
// Lists reached by a word after the collection: the caller's own records, others', or all.
var views = new Dictionary<string, Func<JsonObject, bool>>(StringComparer.OrdinalIgnoreCase)
{
    ["me"] = o => Str(o["createdBy"]) == "1", ["my-shares"] = o => Str(o["createdBy"]) == "1",
    ["with-me"] = o => Str(o["createdBy"]) != "1", ["quick"] = _ => true,
};
// What an action word does to a record (PUT/POST/DELETE {collection}/{id}/{word}).
var verbs = new Dictionary<string, Action<JsonObject>>(StringComparer.OrdinalIgnoreCase)
{
    ["activate"] = o => { o["statusId"] = 2; o.Remove("deletedAt"); },
    ["restore"] = o => o.Remove("deletedAt"),
    ["archive"] = o => o["archivedAt"] = Now(),
    ["bulk"] = o => o["deletedAt"] = Now(),
};

var gate = new object();
var data = new Dictionary<string, Dictionary<string, JsonObject>>(StringComparer.OrdinalIgnoreCase);
var docs = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
var blobs = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase); // key -> parts
var ops = new Dictionary<string, string>();                                          // operation id -> blob key
var pending = new Dictionary<string, (string Key, SortedDictionary<int, byte[]> Parts)>(); // upload id -> parts
var objectKeys = new Dictionary<string, string>();                                   // presigned object -> key
var tokens = new Dictionary<string, DateTime>();                                     // access token -> expiry
var refreshTokens = new HashSet<string>();
long lastId = 0, lastOp = 0;
const string Uploaded = "{\"data\":\"uploaded\"}"; // the API's uploads answer in its wrapper; the stream service's answer bare
docs["organization/v1/me"] = new JsonObject { ["id"] = 1, ["email"] = user, ["name"] = user, ["uuid"] = Guid.NewGuid().ToString() };
// The organization starts with no settings of its own and with one default policy, which its users get.
docs["product/v1/organization-settings/my-setting"] = new JsonObject();
// Its features are the ones the agent reads from a policy: e-mail backup every 24 hours, database backup
// allowed, no daemon mode, no work schedule.
Create("product/v1/policies", null, new JsonObject
{
    ["name"] = "Default", ["isDefault"] = true, ["status"] = "active",
    ["features"] = new JsonArray(new[] { ("outlook_backup_period", "24"), ("can_user_set_sql", "1"), ("agent_daemon_mode", "0"), ("scheduled_agent_runner", "[]") }
        .Select(f => (JsonNode)new JsonObject { ["key"] = f.Item1, ["value"] = f.Item2 }).ToArray()),
});

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls(baseUrl);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
var app = builder.Build();
app.Map("/{**path}", async (HttpContext c, string? path) =>
{
    using var ms = new MemoryStream();
    await c.Request.Body.CopyToAsync(ms);
    var body = ms.ToArray();
    var octet = c.Request.ContentType?.StartsWith("application/octet-stream") == true;
    JsonNode? json = null;
    if (!octet && body.Length > 0)
        try { json = Camel(JsonNode.Parse(body)); } catch { /* not JSON: kept as bytes only */ }
    var p = string.Join('/', (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));
    if (p.StartsWith("product/v2/", StringComparison.OrdinalIgnoreCase)) p = "product/v1/" + p[11..];
    lock (gate) return Handle(c, c.Request.Method, p, body, octet, json);
});
app.Run();
return 0;

IResult Handle(HttpContext c, string method, string p, byte[] body, bool octet, JsonNode? json)
{
    var q = c.Request.Query;
    if (p == "") return Json(200, new JsonObject { ["service"] = "cloud back-end stand-in" });
    if (p.StartsWith("security/v1/auth/") || p.StartsWith("security/v2/auth/")) return SignIn(c, p, json);
    var bearer = c.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    var presigned = Under(p, "public-stream/v1/objects") is [var name] && objectKeys.GetValueOrDefault(name) is { } k && k == q["key"];
    if (!presigned && !(tokens.TryGetValue(bearer, out var expiry) && expiry > DateTime.UtcNow))
        return Json(401, new JsonObject { ["message"] = "Unauthenticated." });
    if (licenceRoutes.Any(r => Under(p, r) != null)) return Json(403, new JsonObject { ["message"] = "No valid licence." });
    if (otherSignIns.Any(r => Under(p, r) != null)) return Json(401, new JsonObject { ["message"] = "Only the user and password sign-in is accepted." });
    if (Under(p, "stream/v1/files/agent") is { } s) return StreamRoute(method, s, body, json);
    if (Under(p, "usn/v1") is { } u) return UsnRoute(c, u, body);
    if (Under(p, "public-stream/v1/logs/agent/upload/presigned-url") is [])
    {
        var key = Guid.NewGuid().ToString("N");
        objectKeys[q["objectId"].ToString()] = key;
        return Text($"\"{baseUrl}/public-stream/v1/objects/{q["objectId"]}?key={key}\"");
    }
    if (p == "organization/v1/address_books" && method == "POST" && string.IsNullOrWhiteSpace(Str(json?["name"])))
        return Json(422, new JsonObject { ["message"] = "The name field is required." });
    if (method == "POST" && Under(p, "product/v1/shares") is ([] or ["relations", _]) and var shareRoute) return Share(shareRoute, json);
    if (Under(p, "product/v1/shares") is ["link", var linkUuid]) // a share's link leads to the share
        return Live("product/v1/shares").FirstOrDefault(o => Str(o["uuid"]) == linkUuid) is { } linked ? Data(linked) : Json(404, new JsonObject { ["message"] = "No share with that link." });
    var route = documents.Concat(collections).Where(r => Under(p, r) != null).MaxBy(r => r.Length);
    if (route == null) return Json(404, new JsonObject { ["message"] = $"No route {method} /{p}" });
    var rem = Under(p, route)!;
    if (route == "product/v1/pst/schedule/complete" && method == "PUT") // the e-mail backup run's end is kept; the client reads its Success flag
        return Data(docs[route] = new JsonObject { ["Success"] = true, ["completedAt"] = Now() });
    if (documents.Contains(route))
    {
        if (method == "GET" && route == "product/v1/installations/feature_list" && !docs.ContainsKey(route)) return Data(FeatureList());
        if (method == "GET" && route == "product/v1/users/me/policy" && !docs.ContainsKey(route)) return Data(Live("product/v1/policies").FirstOrDefault(o => Str(o["isDefault"]) == "1"));
        // No key registered yet: the answer has no secret field, which the client reads as no key.
        if (method == "GET" && route == "security/v1/agent/secret" && !docs.ContainsKey(route)) return Data(new JsonObject());
        if (method == "GET") return docs.TryGetValue(route, out var d) ? Data(d) : Json(404, new JsonObject { ["message"] = "Not set." });
        if (method == "DELETE") { docs.Remove(route); return Data(true); }
        docs[route] = json; return Data(json);
    }
    // The database backup service takes snake_case request fields and answers in camelCase.
    if (route.StartsWith("product/v1/sql/")) json = SnakeToCamel(json);
    return Records(c, method, route, rem, body, octet, json);
}

IResult Records(HttpContext c, string method, string coll, string[] rem, byte[] body, bool octet, JsonNode? json)
{
    var q = c.Request.Query;
    if (rem is [] or ["bulk" or "bulkUpdate" or "bulkDelete"])
        switch (method)
        {
            case "GET": return List(coll, Live(coll), q);
            case "POST" when json is JsonArray a: return Data(new JsonArray(a.Select(i => Create(coll, null, i).DeepClone()).ToArray()));
            case "POST": return Data(Create(coll, null, json));
            case "PUT" when json is JsonArray a: return Data(new JsonArray(a.Select(i => Update(coll, Str(i?["id"]), i)?.DeepClone()).ToArray()));
            case "PUT": return Str(json?["id"]) is { Length: > 0 } pid && Get(coll, pid) != null ? Data(Update(coll, pid, json)) : Json(404, new JsonObject { ["message"] = "No record with that id." });
            case "DELETE":
                foreach (var id in (json?["ids"] as JsonArray ?? [])) if (Get(coll, Str(id)) is { } gone) gone["deletedAt"] = Now();
                return Data(true);
        }
    if (rem is [var view] && method == "GET" && views.TryGetValue(view, out var filter)) return List(coll, Live(coll).Where(filter), q);
    if (rem is ["upload", var fid] && octet) return Get(coll, fid) != null ? Store(coll + "/" + fid, [body], Uploaded) : Json(404, new JsonObject { ["message"] = "Not found." });
    if (rem is ["upload", var fileId]) return VersionKey(coll, fileId, null, latest: true) is { } vk ? Data(Operation(vk, "upload")) : Json(404, new JsonObject { ["message"] = "The file has no version to upload." });
    if (rem is ["download", "metadata", var mf, ..])
        return VersionKey(coll, mf, rem.Length > 3 ? rem[3] : null) is { } mk && blobs.ContainsKey(mk + "/metadata")
            ? Data(new JsonObject { ["uuid"] = NewOp(mk + "/metadata"), ["typeId"] = 1 }) : Json(404, new JsonObject { ["message"] = "No metadata uploaded." });
    if (rem is ["download", var df, ..]) return Download(coll, df, rem.Length > 2 ? rem[2] : null, q["signature"] == "true");
    var itemId = rem[0];
    var item = Get(coll, itemId);
    if (rem is [_])
        switch (method)
        {
            case "GET": return item != null ? Data(Enrich(coll, item)) : Json(404, new JsonObject { ["message"] = "Not found." });
            case "DELETE": if (item == null) return Json(404, new JsonObject { ["message"] = "Not found." }); item["deletedAt"] = Now(); return Data(true);
            case "PUT" or "POST" when octet: return Store(coll + "/" + itemId, [body], Uploaded);
            case "PUT" when item != null: return Data(Update(coll, itemId, json));
            default: return Reply(json, Create(coll, itemId, json)); // POST or PUT to a new id stores it there
        }
    if (rem[1] == "download" && method == "GET")
        return blobs.TryGetValue(string.Join('/', rem.Where(r => r != "download").Prepend(coll)), out var bl) ? Bytes(bl) : Json(404, new JsonObject { ["message"] = "Nothing uploaded." });
    if (rem[1] == "upload" && octet) return Store(string.Join('/', rem.Where(r => r != "upload").Prepend(coll)), [body], Uploaded);
    var child = Child(coll, rem[1]);
    if (method == "GET")
        return rem[1..] switch
        {
            ["descendants"] => List(coll, Descendants(coll, itemId), q),
            ["descendants", "files"] or ["all"] => List(Child(coll, "files") ?? coll, Descendants(coll, itemId).Prepend(new JsonObject { ["id"] = itemId }).SelectMany(f => Children(Child(coll, "files") ?? "", coll, Str(f["id"]))), q),
            ["items"] when child == null => List(coll, Live(coll).Where(o => Str(o["parentId"]) == itemId).Concat(Children(Child(coll, "files") ?? "", coll, itemId)), q),
            [_] when child != null => List(child, Children(child, coll, itemId), q),
            _ => Json(404, new JsonObject { ["message"] = "Not found." }),
        };
    if (method == "PUT" && child != null && rem.Length == 2) // PUT {parent}/{id}/{children}: the fields go to every child
    {
        foreach (var o in Children(child, coll, itemId)) Merge(o, json);
        return Data(new JsonObject { ["message"] = "update success" });
    }
    if (item == null) return Json(404, new JsonObject { ["message"] = "Not found." });
    Merge(item, json);
    if (rem[1] == "move" && rem.Length > 2) item["folderId"] = long.Parse(rem[2]);
    if (verbs.TryGetValue(rem[1], out var verb)) verb(item);
    var result = (JsonObject)Enrich(coll, item);
    if (rem[1].Equals("activate", StringComparison.OrdinalIgnoreCase) && Child(coll, "versions") is { } vc)
    {
        var waiting = Children(vc, coll, itemId).Where(v => Str(v["statusId"]) != "2").ToList();
        waiting.ForEach(v => v["statusId"] = 2);
        result["activatedVersions"] = waiting.Count; result["totalWaitingVersions"] = waiting.Count;
        result["fileStatusUpdated"] = true; result["success"] = true;
    }
    return Reply(json, result);
}

// A share holds its item and its relations (whom it is shared with); a relation request adds to them.
IResult Share(string[] rem, JsonNode? json)
{
    var share = rem is ["relations", var id] ? Get("product/v1/shares", id) : Create("product/v1/shares", null, json);
    if (share == null) return Json(404, new JsonObject { ["message"] = "Not found." });
    if (rem is [])
    {
        share["uuid"] = Guid.NewGuid().ToString();
        share["link"] = $"{baseUrl}/product/v1/shares/link/{share["uuid"]}";
        share["item"] = new JsonObject
        {
            ["shareId"] = share["id"]!.DeepClone(), ["itemId"] = json?["itemId"]?.DeepClone(), ["itemType"] = json?["itemType"]?.DeepClone(),
            ["item"] = Get($"product/v1/{Str(json?["itemType"])}s", Str(json?["itemId"]))?.DeepClone(), // the shared file's (or folder's) record
        };
        share["relations"] = new JsonArray();
    }
    foreach (var relationId in json?["relationId"] as JsonArray ?? [])
        share["relations"]!.AsArray().Add(new JsonObject { ["shareId"] = share["id"]!.DeepClone(), ["relationId"] = relationId?.DeepClone(), ["relationType"] = json?["relationType"]?.DeepClone(), ["info"] = docs["organization/v1/me"]!.DeepClone() });
    return Data(share);
}

IResult Download(string coll, string fileId, string? versionNumber, bool signature)
{
    var key = VersionKey(coll, fileId, versionNumber);
    if (key == null) return Json(404, new JsonObject { ["message"] = "No such version." });
    if (signature) key += "/signature";
    if (!blobs.TryGetValue(key, out var parts)) return Json(404, new JsonObject { ["message"] = "The version content was not uploaded." });
    if (signature) return Data(Operation(key, "download"));
    if (usnFileCollections.Contains(coll))
        return Data(new JsonArray(new JsonObject
        {
            ["uuid"] = NewOp(key), ["operationId"] = lastOp, ["totalPartCount"] = parts.Count,
            ["bytesToWriteOnDisk"] = parts.Sum(x => (long)x.Length), ["fileName"] = Get(coll, fileId)?["name"]?.DeepClone(),
            ["createdAt"] = Now(), ["updatedAt"] = Now(),
        }));
    var versions = Children(Child(coll, "versions")!, coll, fileId).ToList();
    var version = versions.First(v => key.EndsWith("/" + Str(v["id"])));
    var info = new JsonObject { ["operationType"] = "download", ["status"] = "ready", ["createdAt"] = Now() };
    var type = Str(version["versionType"]).ToLowerInvariant();
    if (type is "delta" or "shift") // a delta or shift is applied to the nearest full version before it
    {
        var full = versions.LastOrDefault(v => Num(v["versionNumber"]) < Num(version["versionNumber"]) && Str(v["versionType"]).ToLowerInvariant() is "base" or "self");
        var fullKey = full == null ? null : $"{Child(coll, "versions")}/{Str(full["id"])}";
        if (fullKey == null || !blobs.ContainsKey(fullKey)) return Json(404, new JsonObject { ["message"] = "The base of this version was not uploaded." });
        info["baseOperation"] = NewOp(fullKey);
        info[type + "Operation"] = NewOp(key);
    }
    else info["baseOperation"] = NewOp(key);
    return Data(info);
}

IResult StreamRoute(string method, string[] s, byte[] body, JsonNode? json)
{
    var sig = s.Length > 1 && s[1] == "signature_multipart";
    var r = sig ? s.Where((_, i) => i != 1).ToArray() : s; // same shapes with and without the signature part
    var opId = r is ["download", "signature", var so] ? so : r.Length > 1 ? r[1] : "";
    var key = ops.TryGetValue(opId, out var k) ? (sig ? k + "/signature" : k) : null;
    if (key == null) return Json(404, new JsonObject { ["message"] = "Unknown operation." });
    switch (method, r)
    {
        case ("POST", ["upload", _, "compressedV2"]): return Store(key, [body], $"\"{Md5(body)}\"");
        case ("POST", ["upload", _, "signature"]): return Store(key + "/signature", [body], "\"uploaded\"");
        case ("POST", ["upload", _, "init"]):
            var uploadId = Guid.NewGuid().ToString("N");
            pending[uploadId] = (key, new());
            return Text($"\"{uploadId}\"");
        case ("POST", ["upload", _, var up, var part, _]) when pending.TryGetValue(up, out var pu):
            pu.Parts[int.Parse(part)] = body;
            return Text($"\"{Md5(body)}\"");
        case ("POST", ["upload", _, "finalizeV2" or "finalize"]) when pending.Remove(Str(json?["uploadId"]), out var fu):
            return Store(fu.Key, fu.Parts.Values.ToList(), "\"success\"");
        case ("GET", ["upload", _, var fin, "finalizeStatus"]):
            return Text(pending.ContainsKey(fin) ? "\"processing\"" : blobs.ContainsKey(key) ? "\"success\"" : "\"failed\"");
        case ("DELETE", ["upload", var op, "terminate"]):
            foreach (var id in pending.Where(x => x.Value.Key == key).Select(x => x.Key).ToList()) pending.Remove(id);
            ops.Remove(op);
            return Text("\"terminated\"");
        case ("DELETE", ["upload", _, var cancel]): pending.Remove(cancel); return Text("\"cancelled\"");
        case ("GET", ["download", "signature", _]) when blobs.TryGetValue(key, out var sb): return Bytes(sb);
        case ("GET", ["download", _, "compressed"]) when blobs.TryGetValue(key, out var vb): return Bytes(vb);
    }
    return Json(404, new JsonObject { ["message"] = "Nothing there." });
}

IResult UsnRoute(HttpContext c, string[] u, byte[] body)
{
    var op = u.Length > 0 && u[0] == "download" ? c.Request.Query["operationId"].ToString() : u.LastOrDefault() ?? "";
    if (u is ["upload", "multipartV2", var mo, _]) op = mo;
    if (!ops.TryGetValue(op, out var key)) return Json(404, new JsonObject { ["message"] = "Unknown operation." });
    switch (u)
    {
        case ["upload", _]: pending[op] = (key, new() { [1] = body }); return Text($"\"{Md5(body)}\"");
        case ["upload", "multipart", "init", _]: pending[op] = (key, new()); return Text($"\"{op}\"");
        case ["upload", "multipartV2", _, var part] when pending.TryGetValue(op, out var pu):
            pu.Parts[int.Parse(part)] = body;
            return Text($"\"{Md5(body)}\"");
        case ["upload", .., "success", _] when pending.Remove(op, out var done):
            blobs[key + "/metadata"] = [body];
            return Store(key, done.Parts.Values.ToList(), "\"success\"");
        case ["upload", .., "failed", _]: pending.Remove(op); return Text("\"terminated\"");
        case ["download", "prepare" or "sql", ..]: return blobs.ContainsKey(key) ? Text("\"prepared\"") : Json(404, new JsonObject { ["message"] = "Nothing uploaded." });
        case ["download", "terminate"]: ops.Remove(op); return Text("\"terminated\"");
        case ["download", "metadata"] when blobs.TryGetValue(key, out var mb): return Bytes(mb);
        case ["download", "advance"] when blobs.TryGetValue(key, out var parts):
            var n = int.Parse(c.Request.Query["part_number"].ToString());
            if (n < 0 || n >= parts.Count) return Json(404, new JsonObject { ["message"] = "No such part." });
            c.Response.Headers["total_part_count"] = parts.Count.ToString();
            var bytes = c.Request.Query["compression_type"] == "zstd" ? new ZstdSharp.Compressor().Wrap(parts[n]).ToArray() : parts[n];
            return Results.Bytes(bytes, "application/octet-stream");
    }
    return Json(404, new JsonObject { ["message"] = "Nothing there." });
}

IResult SignIn(HttpContext c, string p, JsonNode? json)
{
    IResult Refused(string error) => Json(401, new JsonObject { ["data"] = new JsonObject { ["code"] = 40101, ["error"] = error } });
    var refused = Refused("The email or password is incorrect.");
    var word = p.Split('/')[3];
    switch (word)
    {
        case "login":
            return string.Equals(Str(json?["email"]), user, StringComparison.OrdinalIgnoreCase) && Str(json?["password"]) == password ? Issue() : refused;
        case "refresh" or "refresh-token" when p.StartsWith("security/v2"):
            return refreshTokens.Remove(Str(json?["token"])) ? Issue() : Refused("The refresh token is not valid.");
        case "refresh":
            var current = c.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            return tokens.Remove(current) ? Issue() : Refused("The token is not valid.");
        case "forget_password":
            return string.Equals(Str(json?["email"]), user, StringComparison.OrdinalIgnoreCase)
                ? Data(new JsonObject { ["message"] = "Password reset requested; this stand-in sends no mail." })
                : Json(404, new JsonObject { ["data"] = new JsonObject { ["error"] = "Unknown user." } });
        default: return Refused("Only the user and password sign-in is accepted."); // one-time codes and any other way in
    }
}

IResult Issue()
{
    var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[access] = DateTime.UtcNow.AddSeconds(tokenTtl);
    refreshTokens.Add(refresh);
    return Data(new JsonObject
    {
        ["accessToken"] = access, ["tokenType"] = "Bearer", ["expiresIn"] = tokenTtl, ["code"] = 200,
        ["refreshToken"] = refresh, ["refreshTokenTtl"] = 60 * 24 * 30, ["authType"] = "password",
        ["currentRole"] = "user", ["guid"] = docs["organization/v1/me"]!["uuid"]!.DeepClone(),
    });
}

// ---- records ----
JsonObject Create(string coll, string? id, JsonNode? body)
{
    var o = body as JsonObject ?? new JsonObject { ["value"] = body?.DeepClone() };
    o = (JsonObject)o.DeepClone();
    id ??= (++lastId).ToString();
    o["id"] = long.TryParse(id, out var n) ? JsonValue.Create(n) : JsonValue.Create(id);
    o["createdAt"] = Now();
    o["updatedAt"] = Now();
    o["createdBy"] = 1;
    if (coll == "product/v1/folders" && o["statusId"] == null) { o["statusId"] = 2; o["status"] = "active"; } // a new folder is active at once
    if (coll.EndsWith("/versions")) o["versionDate"] = Now(); // a version is dated when it is made; a restore to a date picks by it
    if (coll.EndsWith("/versions") && FkField(o, "file") is { } fk) // versions are numbered per file
        o["versionNumber"] = Live(coll).Where(v => Str(v[fk]) == Str(o[fk])).Select(v => Num(v["versionNumber"])).DefaultIfEmpty(0).Max() + 1;
    if (coll == "product/v1/installations") // a reported installation is the account's active one; one an operating system stays active
    {
        foreach (var other in Live(coll).Where(i => Str(i["operatingSystem"]) == Str(o["operatingSystem"]))) other["status"] = new JsonObject { ["id"] = 2, ["name"] = "inactive" };
        o["status"] = new JsonObject { ["id"] = 1, ["name"] = "active" };
    }
    if (!data.TryGetValue(coll, out var d)) data[coll] = d = new();
    d[id] = o;
    // A database backup file belongs to its backup item: the item names it as its file.
    if (coll == "product/v1/sql/files" && Get("product/v1/sql/db-backup/items", Str(o["backupItemId"])) is { } backupItem) backupItem["fileId"] = o["id"]!.DeepClone();
    // An archive keeps the folder it was made for: the first folder stored for it.
    if (coll == "product/v1/archives/folders" && Get("product/v1/archives", Str(o["archiveId"])) is { } archive) archive["folder"] ??= o.DeepClone();
    return o;
}

JsonObject? Update(string coll, string id, JsonNode? body)
{
    var o = Get(coll, id);
    if (o != null) Merge(o, body);
    return o;
}

void Merge(JsonObject o, JsonNode? body)
{
    if (body is JsonObject b)
        foreach (var (k, v) in b.ToList())
            if (k is not ("id" or "createdAt" or "createdBy" or "versionNumber")) o[k] = v?.DeepClone();
    o["updatedAt"] = Now();
}

JsonObject? Get(string coll, string id) => data.TryGetValue(coll, out var d) ? d.GetValueOrDefault(id) : null;

// The account's feature list: no agent feature is enabled (there is no licence); each operating system
// allows one installation and lists the installations reported for it.
JsonObject FeatureList()
{
    var agent = new JsonObject();
    foreach (var name in new[] { "file", "pst", "sql", "archive" }) agent[name] = new JsonObject { ["enabled"] = false, ["quota"] = 0, ["used"] = 0 };
    var installations = new JsonObject();
    foreach (var os in new[] { "windows", "linux", "macOs" })
        installations[os] = new JsonObject
        {
            ["max"] = 1,
            ["installations"] = new JsonArray(Live("product/v1/installations").Where(o => Str(o["operatingSystem"]).Equals(os, StringComparison.OrdinalIgnoreCase)).Select(o => o.DeepClone()).ToArray()),
        };
    return new JsonObject { ["agentFeatures"] = agent, ["installationFeatures"] = installations };
}

IEnumerable<JsonObject> Live(string coll) =>
    data.TryGetValue(coll, out var d) ? d.Values.Where(o => o["deletedAt"] == null) : [];

// Children of a record: the records of another collection whose "...{singular}Id" field names it.
IEnumerable<JsonObject> Children(string childColl, string parentColl, string id)
{
    var singular = parentColl.Split('/')[^1].Replace("ies", "y").TrimEnd('s');
    return Live(childColl).Where(o => FkField(o, singular) is { } f && Str(o[f]) == id);
}

string? FkField(JsonObject o, string singular) =>
    o.Select(kv => kv.Key).FirstOrDefault(key => Norm(key).EndsWith(Norm(singular) + "id"));

string? Child(string coll, string word)
{
    var parent = coll[..coll.LastIndexOf('/')];
    return new[] { coll + "/" + word, parent + "/" + word }.FirstOrDefault(x => collections.Contains(x, StringComparer.OrdinalIgnoreCase));
}

IEnumerable<JsonObject> Descendants(string coll, string id)
{
    foreach (var o in Live(coll).Where(o => Str(o["parentId"]) == id).ToList())
    {
        yield return o;
        foreach (var d in Descendants(coll, Str(o["id"]))) yield return d;
    }
}

// A file record is returned with its versions, the last one and the last active one.
JsonNode Enrich(string coll, JsonObject item)
{
    var o = (JsonObject)item.DeepClone();
    if (coll == "product/v1/sql/db-backup/items" && Get("product/v1/sql/files", Str(item["fileId"])) is { } itemFile) o["file"] = Enrich("product/v1/sql/files", itemFile);
    // An archive folder is returned with its archive, which the agent reuses when it archives the same folder again.
    if (coll == "product/v1/archives/folders") o["archive"] = Get("product/v1/archives", Str(item["archiveId"]))?.DeepClone();
    // A folder is returned with the number of files in it and in its sub-folders.
    if (coll == "product/v1/folders") o["totalFileCount"] = Descendants(coll, Str(item["id"])).Prepend(item).Sum(f => Children("product/v1/files", coll, Str(f["id"])).Count());
    if (coll.EndsWith("/files") && Child(coll, "versions") is { } vc)
    {
        var vs = Children(vc, coll, Str(item["id"])).OrderBy(v => Num(v["versionNumber"])).ToList();
        o["versions"] = new JsonArray(vs.Select(v => v.DeepClone()).ToArray());
        o["lastVersion"] = vs.LastOrDefault()?.DeepClone();
        o["lastActiveVersion"] = vs.LastOrDefault(v => Str(v["statusId"]) == "2")?.DeepClone();
    }
    return o;
}

IResult List(string coll, IEnumerable<JsonObject> items, IQueryCollection q)
{
    var list = items.ToList();
    foreach (var (k, v) in q)
    {
        var key = Norm(k);
        if (key is "page" or "perpage" or "orderby" or "ordertype" or "search" or "signature") continue;
        var field = list.SelectMany(o => o.Select(kv => kv.Key)).FirstOrDefault(f => Norm(f) == key || Norm(f) + "s" == key);
        if (field == null) continue; // a filter on a field these records don't have is ignored
        var wanted = v.ToString().Split(',');
        list = list.Where(o => wanted.Contains(Str(o[field] is JsonObject status ? status["id"] : o[field]))).ToList(); // a status is filtered by its id
    }
    if (q["search"].ToString() is { Length: > 0 } s)
        list = list.Where(o => o.Any(kv => kv.Value is JsonValue jv && jv.ToString().Contains(s, StringComparison.OrdinalIgnoreCase))).ToList();
    if (q["orderBy"].ToString() is { Length: > 0 } by)
    {
        list = list.OrderBy(o => Num(o[by])).ThenBy(o => Str(o[by])).ToList();
        if (q["orderType"] == "desc") list.Reverse();
    }
    var perPage = int.TryParse(q["perPage"], out var pp) && pp > 0 ? pp : Math.Max(list.Count, 1);
    var page = int.TryParse(q["page"], out var pg) && pg > 0 ? pg : 1;
    var shown = list.Skip((page - 1) * perPage).Take(perPage).Select(o => Enrich(coll, o)).ToArray();
    var meta = new JsonObject { ["total"] = list.Count, ["currentPage"] = page, ["perPage"] = perPage, ["lastPage"] = Math.Max(1, (list.Count + perPage - 1) / perPage) };
    return Json(200, new JsonObject { ["data"] = new JsonArray(shown), ["meta"] = meta });
}

// ---- streams ----
JsonObject Operation(string key, string type) =>
    new() { ["operationType"] = type, ["operationId"] = NewOp(key), ["status"] = "created", ["createdAt"] = Now() };

string NewOp(string key)
{
    lastOp++;
    var op = Guid.NewGuid().ToString();
    ops[op] = key;
    return op;
}

// The blob key of a file's version: the numbered one, else the last (uploads) or the last active (downloads).
string? VersionKey(string coll, string fileId, string? versionNumber, bool latest = false)
{
    if (Child(coll, "versions") is not { } vc) return null;
    var vs = Children(vc, coll, fileId).OrderBy(v => Num(v["versionNumber"])).ToList();
    var v = versionNumber is { Length: > 0 } && Num(JsonValue.Create(versionNumber)) > 0
        ? vs.FirstOrDefault(x => Str(x["versionNumber"]) == versionNumber)
        : (latest ? null : vs.LastOrDefault(x => Str(x["statusId"]) == "2")) ?? vs.LastOrDefault();
    return v == null ? null : $"{vc}/{Str(v["id"])}";
}

// Keeps uploaded bytes; a record whose content arrived becomes active (statusId 2, the client's CloudStatus.active).
IResult Store(string key, List<byte[]> parts, string reply)
{
    blobs[key] = parts;
    var cut = key.LastIndexOf('/');
    if (cut > 0 && Get(key[..cut], key[(cut + 1)..]) is { } o) { o["statusId"] = 2; o["updatedAt"] = Now(); }
    return Text(reply);
}

// ---- helpers ----
IResult Data(JsonNode? d) => Json(200, new JsonObject { ["data"] = d?.DeepClone() });
IResult Reply(JsonNode? request, JsonNode result) => request is JsonValue ? Data(request) : Data(result); // a plain value is echoed
IResult Json(int status, JsonNode body) => Results.Text(body.ToJsonString(), "application/json", statusCode: status);
IResult Text(string s) => Results.Text(s, "text/plain");
IResult Bytes(List<byte[]> parts) => Results.Bytes(parts.SelectMany(x => x).ToArray(), "application/octet-stream");
string[]? Under(string p, string prefix) =>
    p.Equals(prefix, StringComparison.OrdinalIgnoreCase) ? []
    : p.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase) ? p[(prefix.Length + 1)..].Split('/') : null;
static string Md5(byte[] b) => Convert.ToHexString(MD5.HashData(b)).ToLowerInvariant();
static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
static string Norm(string s) => s.Replace("_", "").Replace("-", "").Replace("[]", "").ToLowerInvariant();
static string Str(JsonNode? n) => n is JsonValue v ? (v.TryGetValue(out bool b) ? (b ? "1" : "0") : v.ToString()) : n?.ToJsonString() ?? "";
static long Num(JsonNode? n) => long.TryParse(Str(n), out var l) ? l : 0;
static JsonNode? SnakeToCamel(JsonNode? n) => n switch
{
    JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(string.Concat(kv.Key.Split('_').Select((w, i) => i == 0 || w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..])), SnakeToCamel(kv.Value)))),
    JsonArray a => new JsonArray(a.Select(SnakeToCamel).ToArray()),
    _ => n?.DeepClone(),
};
static JsonNode? Camel(JsonNode? n) => n switch
{
    JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key.Length > 0 ? char.ToLowerInvariant(kv.Key[0]) + kv.Key[1..] : kv.Key, Camel(kv.Value)))),
    JsonArray a => new JsonArray(a.Select(Camel).ToArray()),
    _ => n?.DeepClone(),
};
