using EvroBex.Core.Services;
using EvroBex.Core.Services.ResourcesUsage;
using EvroBex.Core.Tools;
using Serilog.Core;

namespace EvroBex.Tests;

/// <summary>The project's macOS code running through the native and command stand-ins.</summary>
public class NativeStandInTests
{
    private static MacOsProcessTools NewProcessTools() => new(Logger.None, FileSystemTools.Default, MacosNativeLib.Default);

    [Fact]
    public void CpuLoad_RisesWhileThreadsSpin_AndOurProcessIsAConsumer()
    {
        using var env = new TestEnvironment();
        var usage = new ResourcesUsageService(NewProcessTools(), MacosNativeLib.Default);
        using var stop = new CancellationTokenSource();
        var spinners = Enumerable.Range(0, Environment.ProcessorCount)
            .Select(_ => Task.Run(() => { while (!stop.IsCancellationRequested) { } }))
            .ToArray();
        Thread.Sleep(500);
        usage.GetCpuLoad();
        Thread.Sleep(1000);
        var load = usage.GetCpuLoad();
        var consumers = usage.GetTopCpuConsumers().ToList();
        stop.Cancel();
        Task.WaitAll(spinners);

        Assert.InRange(load, 60, 100);
        Assert.Contains(consumers, c => c.Id == Environment.ProcessId && c.CpuRate > 5);
        Assert.InRange(usage.GetMemoryLoad(), 1, 100);
    }

    [Fact]
    public void GetUsers_ListsTheAccountsAbove500()
    {
        var expected = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':'))
            .Where(p => int.Parse(p[2]) > 500).Select(p => p[0]).OrderBy(n => n);

        Assert.Equal(expected, NewProcessTools().GetUsers().Select(u => u.UserName).OrderBy(n => n));
        Assert.Equal(Environment.UserName, MacosNativeLib.Default.GetCurrentProcessUser());
    }

    [Fact]
    public void LaunchdService_IsStartedFromItsPlist_AndStopped()
    {
        var label = "com.evrobex.test." + Guid.NewGuid().ToString("N")[..8];
        var plist = $"/Library/LaunchDaemons/{label}.plist";
        Directory.CreateDirectory("/Library/LaunchDaemons");
        Directory.CreateDirectory("/Users");
        Environment.SetEnvironmentVariable("LAUNCHCTL_STATE", Directory.CreateTempSubdirectory("launchctl-").FullName);
        File.WriteAllText(plist, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict>
              <key>Label</key><string>{label}</string>
              <key>ProgramArguments</key><array><string>/bin/sleep</string><string>300</string></array>
            </dict></plist>
            """);
        var tools = NewProcessTools();
        try
        {
            Assert.True(tools.EnsureServiceStarted(label));
            var pid = tools.GetServices().Single(s => s.Name == label).PID;
            Assert.NotNull(pid);
            Assert.Equal("sleep", System.Diagnostics.Process.GetProcessById(pid.Value).ProcessName);

            Assert.True(tools.EnsureServiceStopped(label));
            Assert.Null(tools.GetServices().SingleOrDefault(s => s.Name == label)?.PID);
        }
        finally
        {
            File.Delete(plist);
        }
    }
}
