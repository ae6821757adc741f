using Autofac;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.Tools;
using EvroBex.LogDumper.Models;
using EvroBex.LogDumper.Services;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog.Core;
using System.Text.Json.Nodes;

namespace EvroBex.Tests;

public class LogDumperTests : IDisposable
{
    private readonly TestEnvironment _env = new();
    private readonly BackendFixture _backend = new();
    private readonly ApplicationLifetime _lifetime = new(NullLogger<ApplicationLifetime>.Instance);
    private readonly List<LogDumperConfigService> _configs = new();
    private static readonly string Today = $"EvroBex.Svc{DateTime.Today:yyyyMMdd}.log";
    private static readonly string Yesterday = $"EvroBex.Svc{DateTime.Today.AddDays(-1):yyyyMMdd}.log";

    public LogDumperTests()
    {
        File.WriteAllText(Path.Combine(_env.SettingsPath, "device.json"), "{\"DeviceUuid\":\"dev-1\"}");
        File.WriteAllText(Path.Combine(_env.SettingsPath, "endpoints.json"),
            $"{{\"ApiUrl\":\"{_backend.Url}\",\"LogDumperUrl\":\"{_backend.Url}/log_dump\"}}");
        // the program's own registrations, with the environment on the temp folder
        HostedServiceBase.ConfigureContainer = builder => builder.RegisterInstance(_env).As<IEnvironment>().As<ISettingsPathEnvironment>().ExternallyOwned();
    }

    public void Dispose()
    {
        HostedServiceBase.ConfigureContainer = null;
        _configs.ForEach(c => c.Dispose());
        _backend.Dispose();
        _env.Dispose();
    }

    private static string Line(int minute, string message) => $"{DateTime.Today.AddMinutes(minute):yyyy-MM-dd HH:mm:ss.fff zzz} [INF] {message}\n";

    private static string Time(int minute) => DateTime.Today.AddMinutes(minute).ToString("MM_dd_yyyy hh:mm:ss tt");

    private void WriteLog(string name, string text) => File.AppendAllText(Path.Combine(_env.LogsPath, name), text);

    private List<JsonNode> Dumps() => _backend.Requests("/log_dump").Select(r => r["body"]!).ToList();

    private static string Content(JsonNode dump) => (string)dump["log_content"];

    [Fact]
    public async Task RunOnce_SendsNewTextOnce_HoldsBackTheLastEntry_ResumesFromTheSavedOffset_AndDeletesFinishedPastFiles()
    {
        WriteLog(Today, Line(1, "a") + Line(2, "b") + Line(3, "c"));
        WriteLog(Yesterday, Line(4, "x") + Line(5, "y"));
        WriteLog("EvroBex.Svc.crash.log", "\nUnhandled exception\n   at Foo\n"); // no timestamped line, starts with a newline

        using var first = new HostedServiceRunOnce(_lifetime);
        await first.StartAsync(default);

        Assert.True(_lifetime.ApplicationStopping.IsCancellationRequested);
        var dumps = Dumps();
        Assert.Equal(3, dumps.Count);
        var today = Assert.Single(dumps, d => Content(d).Contains("] a"));
        Assert.Equal(Line(1, "a") + Line(2, "b").TrimEnd('\n'), Content(today)); // c may still get continuation lines
        Assert.Equal(("dev-1", "EvroBex.Svc", Time(1), Time(2)),
            ((string)today["uuid"], (string)today["file"], (string)today["start_timestamp"], (string)today["end_timestamp"]));
        Assert.Contains(dumps, d => Content(d) == Line(4, "x") + Line(5, "y"));
        Assert.Contains(dumps, d => Content(d) == "\nUnhandled exception\n   at Foo\n");
        Assert.Equal(new[] { Today }, Directory.GetFiles(_env.LogsPath).Select(Path.GetFileName));

        WriteLog(Today, Line(6, "d"));
        using var second = new HostedServiceRunOnce(_lifetime);
        await second.StartAsync(default); // a new container: the offset comes from logdumper.json

        var next = Assert.Single(Dumps().Skip(3));
        Assert.Equal("\n" + Line(3, "c").TrimEnd('\n'), Content(next));
        Assert.Equal(Time(3), (string)next["end_timestamp"]);
    }

    [Fact]
    public async Task SendMetrics_SendsTheMetrics_ThenRunsAPass()
    {
        WriteLog(Yesterday, Line(1, "x"));

        using var service = new HostedServiceSendMetrics(_lifetime);
        await service.StartAsync(default);

        var requests = _backend.Requests("/");
        var metric = requests.First().AsObject();
        Assert.Equal("/device_api/metric", (string)metric["path"]);
        Assert.Equal("dev-1", (string)metric["body"]!["device_uuid"]);
        Assert.Contains(requests, r => (string)r["body"]!["key"] == "Jalmetec_Memory_Usage");
        Assert.Equal("/log_dump", (string)requests.Last()["path"]);
        Assert.Equal(Line(1, "x"), Content(Dumps().Single()));
        Assert.True(_lifetime.ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task Repetitive_SchedulesAPassThatRunsNow()
    {
        WriteLog(Yesterday, Line(1, "x"));

        using var service = new HostedServiceRepetitive(_lifetime);
        await service.StartAsync(default);

        Assert.True(SpinWait.SpinUntil(() => Dumps().Count == 1, TimeSpan.FromSeconds(20)));
        Assert.Equal(Line(1, "x"), Content(Dumps()[0]));
    }

    /// <summary>LogDumperService on the temp folder with a backend API that fails while told to.</summary>
    private (LogDumperService, List<string>, LogDumperConfigService) Dumper(int chunkSize, Func<bool> fail)
    {
        var config = new LogDumperConfigService(Logger.None, _env, FileSystemTools.Default);
        config.Initialize();
        _configs.Add(config);
        config.ChunkSizeForLogDump = chunkSize;
        var sent = new List<string>();
        return (new LogDumperService(Logger.None, _env, FileSystemTools.Default, new FakeBackendApi(sent, fail), config), sent, config);
    }

    [Fact]
    public async Task AFailedUpload_KeepsTheOffset_SoTheTextIsSentAgain()
    {
        WriteLog(Today, Line(1, "a") + Line(2, "b"));
        var failing = true;
        var (dumper, sent, config) = Dumper(1000, () => failing);

        await dumper.DumpLogsInternal();
        Assert.Empty(sent);
        Assert.Empty(config.Offsets);

        failing = false;
        await dumper.DumpLogsInternal();
        Assert.Equal(new[] { Line(1, "a").TrimEnd('\n') }, sent);
    }

    [Fact]
    public async Task AnEntryLongerThanAChunk_IsSentInChunks_BeforeItsPastDayFileIsDeleted()
    {
        var entry = Line(1, new string('z', 40));
        WriteLog(Yesterday, entry);
        var (dumper, sent, _) = Dumper(20, () => false);

        await dumper.DumpLogsInternal();

        Assert.Equal(entry, string.Concat(sent));
        Assert.Empty(Directory.GetFiles(_env.LogsPath));
    }

    [Fact]
    public async Task APassStartedWhileAnotherRuns_RunsWhenThatOneHasEnded()
    {
        WriteLog(Yesterday, Line(1, "x"));
        var uploading = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var (dumper, sent, _) = Dumper(1000, () => { uploading.Set(); return !release.Wait(TimeSpan.FromSeconds(30)); });

        var first = Task.Run(dumper.DumpLogs);
        Assert.True(uploading.Wait(TimeSpan.FromSeconds(20)));
        var second = Task.Run(dumper.DumpLogs); // waits for the first pass's mutex
        await Task.Delay(500);
        release.Set();

        Assert.True(second.Wait(TimeSpan.FromSeconds(20)));
        await first;
        Assert.Equal(new[] { Line(1, "x") }, sent);
    }

    [Fact]
    public void HelpOrAnUnknownFlag_PrintsTheHelpAndExits()
    {
        foreach (var arg in new[] { "--help", "--bogus" })
        {
            var (exitCode, output) = LegacyHostsTests.RunProgram("EvroBex.LogDumper.dll", arg);
            Assert.Contains("--run-once", output);
            Assert.Equal(0, exitCode);
        }
    }

    private sealed class FakeBackendApi(List<string> sent, Func<bool> fail) : ILogDumperBackendApiService
    {
        public Task SendLogDump(DateTime timestamp, string filename, string logContent, DateTime? start = default, DateTime? end = default)
        {
            if (fail())
                throw new HttpRequestException("backend down");
            sent.Add(logContent);
            return Task.CompletedTask;
        }
    }
}
