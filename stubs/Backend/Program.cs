// Stand-in for the vendor's servers that the agent reaches at the URLs of endpoints.json: the device API (ApiUrl,
// device_api/...), the direct API (https://{shop subdomain}.{domain}: api/brinefen_device/..., api/device_api/clear_alert),
// the admin API (installers/policy_id.json), the file pusher (FilePusherUrl), the log-dump upload (LogDumperUrl), the update
// server (UpdateServerUrl: /api/v2/macos and the archives) and the chat (ChatUrl) and realtime (FreebirdUrl) websockets with
// Phoenix framing. A plain stand-in: no business logic of the vendor. It answers from what it was given (files in its data
// folder, ids it assigns and remembers, uploads it stored, commands queued through /_stub/...) and writes every request it
// gets as one JSON line to <data>/requests.jsonl, readable at GET /_stub/requests. Listens on loopback only.
// Start: dotnet run --project stubs/Backend -- --port 5080 --data /tmp/backend-data [--https-port 443] [--domain brinefen.test]
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Backend;
using Microsoft.AspNetCore.StaticFiles;
using static Backend.J;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("port", 5080);
var httpsPort = builder.Configuration.GetValue("https-port", 0);
var domain = builder.Configuration["domain"] ?? "brinefen.test";
var data = Path.GetFullPath(builder.Configuration["data"] ?? "backend-data");
foreach (var dir in new[] { "files", "updates", "logdumps" }) Directory.CreateDirectory(Path.Combine(data, dir));
WriteDefaults(data, port);

builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null; // names as written: the snake_case of the contracts
    o.SerializerOptions.Encoder = J.Plain.Encoder;
});
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null; // a log dump carries up to 10,000,000 characters
    k.Listen(IPAddress.Loopback, port);
    if (httpsPort > 0)
        k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(Certificate.Load(Path.Combine(data, "cert"), domain)));
});

var app = builder.Build();
var log = new RequestLog(Path.Combine(data, "requests.jsonl"));
var state = new State();
var hub = new PhoenixHub(log, state);

app.UseWebSockets();
app.Use(async (ctx, next) =>
{
    var req = ctx.Request;
    if (req.Path.StartsWithSegments("/_stub")) { await next(); return; }
    var entry = new JsonObject
    {
        ["kind"] = "http", ["method"] = req.Method, ["scheme"] = req.Scheme, ["host"] = req.Host.Value, ["path"] = req.Path.Value,
        ["query"] = new JsonObject(req.Query.Select(q => KeyValuePair.Create(q.Key, (JsonNode?)q.Value.ToString()))),
    };
    if (ctx.WebSockets.IsWebSocketRequest) { entry["websocket"] = true; log.Write(entry); await next(); return; }
    entry["body"] = await RequestLog.ReadBody(req);
    try { await next(); entry["status"] = ctx.Response.StatusCode; }
    catch (Exception e) { entry["status"] = 500; entry["error"] = e.Message; throw; }
    finally { log.Write(entry); }
});

IResult Ok() => Results.Json(new JsonObject());
IResult Serve(string dir, string name)
{
    var path = Path.Combine(dir, Path.GetFileName(name));
    if (!File.Exists(path)) return Results.NotFound();
    new FileExtensionContentTypeProvider().TryGetContentType(path, out var type);
    return Results.File(path, type ?? "application/octet-stream", Path.GetFileName(path));
}
IResult TicketAction(string key, Action<JsonObject>? change = null)
{
    lock (state.Gate)
    {
        var ticket = state.Tickets.FirstOrDefault(t => S(t["id"]) == key || S(t["number"]) == key);
        if (ticket == null) return Results.NotFound(new { error = $"no ticket {key}" });
        change?.Invoke(ticket);
        return Results.Json(new JsonObject { ["ticket"] = ticket.DeepClone() });
    }
}

// Device API (ApiUrl)
app.MapPost("/device_api/device", async (HttpRequest r) =>
{
    var body = await Body(r);
    return Results.Json(new { uuid = Guid.NewGuid().ToString(), computer_uuid = S(body["device"]?["computer_uuid"]) ?? Guid.NewGuid().ToString() });
});
app.MapPut("/device_api/device", Ok);
app.MapGet("/device_api/sync_device", (string? device_uuid) =>
{
    var summary = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "sync_device.json")));
    if (summary?["device"] is JsonObject device && string.IsNullOrEmpty(S(device["uuid"])) && device_uuid != null)
        device["uuid"] = device_uuid;
    return Results.Json(summary);
});
app.MapGet("/device_api/check_active", () => Results.Text(File.ReadAllText(Path.Combine(data, "check_active.json")), "application/json"));
app.MapPut("/device_api/device/action_queue", () =>
{
    lock (state.Gate)
        return state.Actions.Count == 0 ? Results.Text("null", "application/json") : Results.Json(state.Actions.Dequeue());
});
app.MapPost("/device_api/alert", async (HttpRequest r) =>
{
    var body = await Body(r);
    var key = $"{S(body["device_uuid"])}|{S(body["category"])}";
    lock (state.Gate)
    {
        if (!state.Alerts.TryGetValue(key, out var id)) state.Alerts[key] = id = ++state.AlertSeq;
        return Results.Json(new { id });
    }
});
foreach (var path in new[] { "/device_api/rmm_alert", "/device_api/script_output", "/device_api/metric" }) app.MapPost(path, Ok);

// Admin API (ApiUrl with "rmm." replaced by "admin.")
app.MapGet("/api/brinefen_device/installers/policy_id.json", () =>
{
    var file = Path.Combine(data, "policy_id.json");
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
});

// Direct API (https://{shop subdomain}.{domain})
app.MapPost("/api/brinefen_device/tickets", async (HttpRequest r) =>
{
    var body = await Body(r);
    lock (state.Gate)
    {
        var n = ++state.TicketSeq;
        var ticket = new JsonObject
        {
            ["id"] = n, ["number"] = 1000 + n, ["subject"] = S(body["subject"]), ["created_at"] = DateTime.UtcNow,
            ["problem_type"] = S(body["problem_type"]), ["status"] = S(body["status"]) ?? "New",
        };
        state.Tickets.Add(ticket);
        return Results.Json(new JsonObject { ["ticket"] = ticket.DeepClone() });
    }
});
foreach (var action in new[] { "add_comment", "add_timer_entry", "attach_file_url" })
    app.MapPost($"/api/brinefen_device/tickets/{{key}}/{action}", (string key) => TicketAction(key));
app.MapPut("/api/brinefen_device/tickets/{key}", async (string key, HttpRequest r) =>
{
    var status = S((await Body(r))["status"]);
    return TicketAction(key, t => { if (!string.IsNullOrEmpty(status)) t["status"] = status; });
});
app.MapPost("/api/device_api/clear_alert", async (HttpRequest r) =>
{
    var body = await Body(r);
    lock (state.Gate) state.Alerts.Remove($"{S(body["device_uuid"])}|{S(body["category"])}");
    return Ok();
});
app.MapPost("/api/brinefen_device/cc_jwt", async (HttpRequest r) =>
{
    var (token, account, asset) = state.Authorize(S((await Body(r))["device_uuid"]) ?? "");
    return Results.Json(new { Token = token, account_id = account, asset_id = asset });
});
foreach (var path in new[]
         {
             "rmm_alerts/log_activity", "rmm_alerts/clear_alert", "emails/send_adhoc_email", "custom_fields/set_asset_field",
             "files/upload_file_from_url", "bitdefender_events/install_completed", "webroot_events/install_completed",
             "remote_access/{**event}",
         })
    app.MapPost("/api/brinefen_device/" + path, Ok);

// File pusher (FilePusherUrl = {base}/file_pusher) and the stored files
app.MapPost("/file_pusher", async (HttpRequest r) =>
{
    var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files.GetFile("fileUpload") : null;
    if (file == null) return Results.BadRequest(new { error = "multipart field fileUpload missing" });
    var id = Guid.NewGuid().ToString("N");
    var name = Path.GetFileName(file.FileName) is { Length: > 0 } n ? n : "upload";
    Directory.CreateDirectory(Path.Combine(data, "files", id));
    await using (var stream = File.Create(Path.Combine(data, "files", id, name))) await file.CopyToAsync(stream);
    return Results.Json(new { url = $"{r.Scheme}://{r.Host}/files/{id}/{Uri.EscapeDataString(name)}", filename = name });
});
app.MapMethods("/files/{id}/{name}", ["GET", "HEAD"], (string id, string name) => Serve(Path.Combine(data, "files", Path.GetFileName(id)), name));

// Log-dump upload (LogDumperUrl = {base}/log_dump, any path below it): each body stored whole in <data>/logdumps/
app.MapPost("/log_dump/{**rest}", async (HttpRequest r) =>
{
    r.Body.Position = 0;
    var file = Path.Combine(data, "logdumps", $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref state.DumpSeq)}.json");
    await using (var stream = File.Create(file)) await r.Body.CopyToAsync(stream);
    return Ok();
});

// Update server (UpdateServerUrl): metadata built from <data>/updates/<name>-<version>.zip and <name>-<from>-<to>.delta
app.MapGet("/api/v2/macos", (HttpRequest r) => Results.Json(UpdateMetadata(Path.Combine(data, "updates"), $"{r.Scheme}://{r.Host}/updates/")));
app.MapMethods("/updates/{name}", ["GET", "HEAD"], (string name) => Serve(Path.Combine(data, "updates"), name));

// Websockets: chat (ChatUrl = ws://host:port/chat/socket) and realtime (FreebirdUrl = ws://host:port/freebird/socket)
app.Map("/chat/{**rest}", ctx => hub.Accept(ctx, "chat"));
app.Map("/freebird/{**rest}", ctx => hub.Accept(ctx, "realtime"));

// Control routes for runs and tests (not written to the request log)
app.MapGet("/_stub/requests", (string? path, long? after) => Results.Json(log.Read(path, after ?? 0)));
app.MapPost("/_stub/action_queue", async (HttpRequest r) =>
{
    var action = await Body(r);
    lock (state.Gate)
    {
        action["id"] ??= ++state.ActionSeq;
        state.Actions.Enqueue(action);
        return Results.Json(action.DeepClone());
    }
});
app.MapPost("/_stub/chat/push", async (HttpRequest r) =>
{
    var body = await Body(r);
    return Results.Json(await hub.PushChat(S(body["topic"]), S(body["event"]) ?? "message", body["payload"]));
});
app.MapPost("/_stub/realtime/push", async (HttpRequest r) =>
{
    var body = await Body(r);
    return Results.Json(await hub.PushRealtime(S(body["topic"]), S(body["event"]) ?? "", body["payload"]));
});
app.MapGet("/_stub/realtime/replies", (string? @ref) => Results.Json(hub.Replies(@ref)));

app.MapFallback(() => Results.NotFound(new { error = "no such route in the backend stand-in" }));

Console.WriteLine($"Backend stand-in: http://127.0.0.1:{port}" + (httpsPort > 0 ? $", https://127.0.0.1:{httpsPort} (*.{domain})" : "") + $", data {data}");
app.Run();

static async Task<JsonObject> Body(HttpRequest r)
{
    if (r.Body.CanSeek) r.Body.Position = 0;
    var text = await new StreamReader(r.Body, leaveOpen: true).ReadToEndAsync();
    try { return JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}

static JsonObject UpdateMetadata(string dir, string baseUrl)
{
    var zip = new Regex(@"^(?<name>.+)-(?<ver>\d+(\.\d+){1,3})\.zip$");
    var delta = new Regex(@"^(?<name>.+?)-(?<from>\d+(\.\d+){1,3})-(?<to>\d+(\.\d+){1,3})\.delta$");
    var files = Directory.GetFiles(dir).Select(f => Path.GetFileName(f)).ToList();
    var deltas = files.Select(f => delta.Match(f)).Where(m => m.Success).ToList();
    var apps = new JsonArray();
    foreach (var group in files.Select(f => zip.Match(f)).Where(m => m.Success).GroupBy(m => m.Groups["name"].Value).OrderBy(g => g.Key))
    {
        var latest = group.MaxBy(m => Version.Parse(m.Groups["ver"].Value))!;
        var version = latest.Groups["ver"].Value;
        var path = Path.Combine(dir, latest.Value);
        var meta = VersionJson(path);
        var d = deltas.Where(m => m.Groups["name"].Value == group.Key && Version.Parse(m.Groups["to"].Value) == Version.Parse(version))
            .MaxBy(m => Version.Parse(m.Groups["from"].Value));
        apps.Add(new JsonObject
        {
            ["name"] = group.Key, ["version"] = version, ["appUrl"] = baseUrl + Uri.EscapeDataString(latest.Value),
            ["deltaWithVersion"] = d?.Groups["from"].Value, ["deltaUrl"] = d == null ? null : baseUrl + Uri.EscapeDataString(d.Value),
            ["createdAt"] = File.GetLastWriteTimeUtc(path), ["platform"] = meta["platform"]?.DeepClone() ?? "Macos",
            ["serviceName"] = meta["serviceName"]?.DeepClone(), ["isHost"] = meta["isHost"]?.DeepClone() ?? false,
            ["standalone"] = meta["standalone"]?.DeepClone() ?? false,
        });
    }
    var commands = Path.Combine(dir, "commands.json");
    return new JsonObject { ["applications"] = apps, ["commands"] = File.Exists(commands) ? JsonNode.Parse(File.ReadAllText(commands)) : new JsonArray() };
}

// meta/version.json of an app archive ({"Name","Version","Platform"}, optionally ServiceName, IsHost, Standalone)
static JsonObject VersionJson(string zipPath)
{
    try
    {
        using var archive = ZipFile.OpenRead(zipPath);
        using var reader = new StreamReader(archive.GetEntry("meta/version.json")!.Open());
        return JsonNode.Parse(reader.ReadToEnd(), new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject ?? new JsonObject();
    }
    catch (Exception e) when (e is IOException or InvalidDataException or NullReferenceException or JsonException)
    {
        return new JsonObject();
    }
}

// Files a run may replace: sync_device.json (InstanceSummary), check_active.json, and the branding images they point at
static void WriteDefaults(string data, int port)
{
    var self = $"http://127.0.0.1:{port}";
    void WriteIfMissing(string name, Func<string> content)
    {
        var path = Path.Combine(data, name);
        if (!File.Exists(path)) File.WriteAllText(path, content());
    }
    WriteIfMissing("sync_device.json", () => new JsonObject
    {
        ["shop"] = new JsonObject
        {
            ["subdomain"] = "shop", ["name"] = "Stand-in Shop",
            ["branding_icon"] = $"{self}/files/branding/icon.png", ["branding_logo"] = $"{self}/files/branding/logo.png",
        },
        ["device"] = new JsonObject
        {
            ["active"] = true, ["requestable_alerts"] = new JsonArray(), ["customer_name"] = "Stand-in Customer",
            ["customer_email"] = "customer@shop.brinefen.test", ["language"] = "en",
            ["brinefen_options"] = new JsonObject
            {
                ["system_tray_menu_items"] = new JsonArray(),
                ["alert_on_cpu_usage"] = new JsonObject { ["time"] = 300, ["percent"] = 90 },
                ["alert_on_memory_usage"] = new JsonObject { ["time"] = 300, ["percent"] = 90 },
                ["bitdefender_enabled"] = false, ["webroot_enabled"] = false,
            },
            ["jalmetec_options"] = new JsonObject(), ["time_trigger_interval"] = 60, ["messages"] = new JsonArray(), ["reboot"] = false,
        },
        ["mav"] = new JsonObject(), ["patch_management"] = new JsonObject(), ["windows_updates"] = new JsonObject(),
        ["remote_applications"] = new JsonArray(), ["system_checks"] = new JsonArray(),
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    WriteIfMissing("check_active.json", () => """{"active": true, "uninstalled": false}""");
    Directory.CreateDirectory(Path.Combine(data, "files", "branding"));
    foreach (var image in new[] { "icon.png", "logo.png" }) // a 1x1 PNG
        if (!File.Exists(Path.Combine(data, "files", "branding", image)))
            File.WriteAllBytes(Path.Combine(data, "files", "branding", image),
                Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
}
