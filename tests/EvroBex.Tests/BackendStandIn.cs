using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace EvroBex.Tests;

/// <summary>The backend stand-in (stubs/Backend, built with the tests) on a free loopback port with a temp data folder.</summary>
public sealed class BackendStandIn : IDisposable
{
    private readonly Process _process;

    public BackendStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Data = Directory.CreateTempSubdirectory("evrobex-backend-").FullName;
        var bin = new DirectoryInfo(AppContext.BaseDirectory); // tests/EvroBex.Tests/bin/<configuration>/<tfm>/
        var dll = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "Backend", "bin", bin.Parent.Name, bin.Name, "Backend.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --data \"{Data}\"") { RedirectStandardOutput = true })!;
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return true; }
            catch (SocketException) { Thread.Sleep(100); return false; }
        }, TimeSpan.FromSeconds(30)), "backend stand-in did not start");
    }

    public int Port { get; }
    public string Data { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>The requests it got (requests.jsonl), in order, whose path starts with the given one.</summary>
    public List<JsonNode> Requests(string path) => File.Exists(Path.Combine(Data, "requests.jsonl"))
        ? File.ReadLines(Path.Combine(Data, "requests.jsonl")).Select(line => JsonNode.Parse(line)!)
            .Where(e => ((string)e["path"]!).StartsWith(path)).ToList()
        : new List<JsonNode>();

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Data, true);
    }
}
