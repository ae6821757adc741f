// Helpers of the backend stand-in (see Program.cs): what it remembers, its request log, its TLS certificate.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

static class J
{
    // The text of a JSON value: a string as it is, anything else as JSON, null as null
    public static string? S(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

    public static long? L(JsonNode? node) => long.TryParse(S(node), out var n) ? n : null;

    public static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

// Ids the stand-in assigned and what it was given; lock Gate around every use
sealed class State
{
    public readonly object Gate = new();
    public readonly List<JsonObject> Tickets = [];
    public readonly Dictionary<string, int> Alerts = []; // "device|category" -> alert id
    public readonly Queue<JsonObject> Actions = new();
    public int TicketSeq, AlertSeq, ActionSeq, DumpSeq;

    // Chat: tokens from cc_jwt, an asset id per device, an interaction per topic, its messages
    public const long AccountId = 1;
    readonly Dictionary<string, (long Account, long Asset)> tokens = [];
    readonly Dictionary<string, long> assets = [];
    readonly Dictionary<string, int> interactions = [];
    readonly Dictionary<int, List<JsonObject>> messages = [];
    int messageSeq;

    public (string Token, long Account, long Asset) Authorize(string device)
    {
        lock (Gate)
        {
            if (!assets.TryGetValue(device, out var asset)) assets[device] = asset = assets.Count + 1;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens[token] = (AccountId, asset);
            return (token, AccountId, asset);
        }
    }

    public (long Account, long Asset)? TokenOwner(string token)
    {
        lock (Gate) return tokens.TryGetValue(token, out var ids) ? ids : null;
    }

    public int Interaction(string topic)
    {
        lock (Gate)
        {
            if (!interactions.TryGetValue(topic, out var id))
            {
                interactions[topic] = id = interactions.Count + 1;
                messages[id] = [];
            }
            return id;
        }
    }

    // A chat message on topic account:asset:{account}:{asset}: the stand-in sets id, interaction, account, asset, time;
    // the given fields (content, local_id, user_id, ...) are kept as given
    public JsonObject AddMessage(string topic, JsonObject given)
    {
        lock (Gate)
        {
            var parts = topic.Split(':');
            var message = new JsonObject
            {
                ["id"] = ++messageSeq, ["interaction_id"] = Interaction(topic), ["account_id"] = parts.ElementAtOrDefault(2),
                ["asset_id"] = parts.ElementAtOrDefault(3), ["user_id"] = null, ["local_id"] = null, ["content"] = null,
                ["inserted_at"] = DateTime.UtcNow,
            };
            foreach (var (key, value) in given) message[key] = value?.DeepClone();
            messages[Interaction(topic)].Add(message);
            return (JsonObject)message.DeepClone();
        }
    }

    public JsonArray Messages(string topic, long afterId, int limit)
    {
        lock (Gate)
            return new JsonArray(messages[Interaction(topic)]
                .Where(m => J.L(m["id"]) > afterId).TakeLast(limit).Select(m => (JsonNode)m.DeepClone()).ToArray());
    }
}

// One JSON line per request or websocket event in <data>/requests.jsonl
sealed class RequestLog(string path)
{
    const int MaxBodyChars = 1_000_000;
    readonly object gate = new();
    long seq = File.Exists(path) ? File.ReadLines(path).LongCount() : 0;

    public void Write(JsonObject entry)
    {
        lock (gate)
        {
            entry["seq"] = ++seq;
            entry["time"] = DateTime.UtcNow.ToString("O");
            File.AppendAllText(path, entry.ToJsonString(J.Plain) + "\n");
        }
    }

    public JsonArray Read(string? pathContains, long after)
    {
        lock (gate)
        {
            if (!File.Exists(path)) return [];
            return new JsonArray(File.ReadLines(path).Select(line => JsonNode.Parse(line)!)
                .Where(e => J.L(e["seq"]) > after && (pathContains == null || (J.S(e["path"]) ?? "").Contains(pathContains)))
                .ToArray());
        }
    }

    // JSON bodies as JSON, other text as text; multipart as its field names and its files' names and sizes
    public static async Task<JsonNode?> ReadBody(HttpRequest req)
    {
        if (req.HasFormContentType)
        {
            var form = await req.ReadFormAsync();
            return new JsonObject
            {
                ["fields"] = new JsonObject(form.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value.ToString()))),
                ["files"] = new JsonArray(form.Files.Select(f => (JsonNode)new JsonObject
                {
                    ["field"] = f.Name, ["filename"] = f.FileName, ["size"] = f.Length, ["content_type"] = f.ContentType,
                }).ToArray()),
            };
        }
        req.EnableBuffering();
        var text = await new StreamReader(req.Body, leaveOpen: true).ReadToEndAsync();
        req.Body.Position = 0;
        if (text.Length == 0) return null;
        if (text.Length > MaxBodyChars) return text[..MaxBodyChars] + $"... ({text.Length} characters in all)";
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return text; }
    }
}

// A self-signed server certificate for *.{domain}, {domain}, localhost and 127.0.0.1, kept in <data>/cert/ as
// backend.crt (PEM; the file a run adds to the trusted certificates) and backend.key; made anew when missing or for another domain
static class Certificate
{
    public static X509Certificate2 Load(string dir, string domain)
    {
        Directory.CreateDirectory(dir);
        string crt = Path.Combine(dir, "backend.crt"), key = Path.Combine(dir, "backend.key");
        if (File.Exists(crt) && File.Exists(key))
        {
            using var existing = X509Certificate2.CreateFromPemFile(crt, key);
            if (existing.MatchesHostname($"shop.{domain}") && existing.NotAfter > DateTime.Now.AddDays(1))
                return Reload(existing);
        }
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN=*.{domain}, O=EvroBex backend stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName($"*.{domain}");
        names.AddDnsName(domain);
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllText(crt, cert.ExportCertificatePem() + "\n");
        File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem() + "\n");
        return Reload(cert);
    }

    static X509Certificate2 Reload(X509Certificate2 cert) =>
        X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
}
