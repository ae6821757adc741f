using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace EvroBex.Tests;

/// <summary>
///     The backend stand-in (stubs/Backend, built with the tests) on a free loopback port with a temp data folder.
///     Its names (rmm./admin./shop.brinefen.test) must resolve to loopback (/etc/hosts, see .ci/run). With <c>https</c> it also
///     serves the direct API on 443 with one certificate kept in /tmp/evrobex-backend-cert and trusted once (root).
/// </summary>
public sealed class BackendFixture : IDisposable
{
    public const string Domain = "brinefen.test";
    private static readonly string CertSeed = Path.Combine(Path.GetTempPath(), "evrobex-backend-cert");
    private readonly Process _process;

    public BackendFixture(bool https = false)
    {
        Data = Directory.CreateTempSubdirectory("evrobex-backend-").FullName;
        Port = FreePort();
        if (https && Directory.Exists(CertSeed))
            CopyDir(CertSeed, Path.Combine(Data, "cert"));
        var dll = Directory.GetFiles(Path.Combine(TestEnvironment.RepoRoot, "stubs", "Backend", "bin"), "Backend.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var args = $"\"{dll}\" --port {Port} --data \"{Data}\" --domain {Domain}" + (https ? " --https-port 443" : "");
        _process = Process.Start(new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var client = new HttpClient();
        for (var i = 0; ; i++)
        {
            try
            {
                client.GetAsync($"http://127.0.0.1:{Port}/_stub/requests").Result.EnsureSuccessStatusCode();
                break;
            }
            catch (Exception) when (i < 300 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }

        if (https)
            TrustCertificate();
    }

    public int Port { get; }
    public string Data { get; }
    public string ApiUrl => $"http://rmm.{Domain}:{Port}";
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>endpoints.json in the settings folder, every URL at this stand-in</summary>
    public void WriteEndpoints(TestEnvironment env)
    {
        var self = $"http://127.0.0.1:{Port}";
        File.WriteAllText(Path.Combine(env.SettingsPath, "endpoints.json"), new JsonObject
        {
            ["Environment"] = "test", ["ApiUrl"] = ApiUrl, ["DirectApiUrl"] = ApiUrl, ["UpdateServerUrl"] = self,
            ["FilePusherUrl"] = $"{self}/file_pusher", ["LogDumperUrl"] = $"{self}/log_dump",
            ["ChatUrl"] = $"ws://127.0.0.1:{Port}/chat/socket", ["FreebirdUrl"] = $"ws://127.0.0.1:{Port}/freebird/socket",
        }.ToJsonString());
    }

    /// <summary>The requests it got whose path contains <paramref name="path" />, in order</summary>
    public List<JsonObject> Requests(string path)
    {
        var log = Path.Combine(Data, "requests.jsonl");
        return (File.Exists(log) ? File.ReadAllLines(log) : [])
            .Select(line => JsonNode.Parse(line) as JsonObject)
            .Where(r => r?["path"]?.ToString().Contains(path) == true)
            .ToList();
    }

    public void Stop()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Data, true);
    }

    private void TrustCertificate()
    {
        var crt = Path.Combine(Data, "cert", "backend.crt");
        const string trusted = "/usr/local/share/ca-certificates/evrobex-backend.crt";
        CopyDir(Path.Combine(Data, "cert"), CertSeed);
        if (File.Exists(trusted) && File.ReadAllText(trusted) == File.ReadAllText(crt))
            return;
        File.Copy(crt, trusted, true);
        Process.Start("update-ca-certificates")!.WaitForExit();
        Thread.Sleep(6000); // the runtime looks at the system store again after 5 s
    }

    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
