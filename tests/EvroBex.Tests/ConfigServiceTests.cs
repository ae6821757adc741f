using EvroBex.Core.Config;
using EvroBex.Core.Tools;
using Serilog.Core;

namespace EvroBex.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void StateConfig_IsCreatedSavedAndReadBack()
    {
        using var env = new TestEnvironment();
        using var state = new StateConfigService(Logger.None, env, FileSystemTools.Default);
        state.Initialize();
        Assert.True(File.Exists(Path.Combine(env.SettingsPath, "state.json")));

        state.IgnoreVersionUpTo = new Version(2, 3, 4);
        state.Save();

        using var reloaded = new StateConfigService(Logger.None, env, FileSystemTools.Default);
        reloaded.Initialize();
        Assert.Equal(new Version(2, 3, 4), reloaded.IgnoreVersionUpTo);
    }

    [Fact]
    public void DeviceConfig_IsNotCreated_AndReadsTheDeviceIdOnceWritten()
    {
        using var env = new TestEnvironment();
        using var device = new DeviceConfigService(Logger.None, env, FileSystemTools.Default);
        device.Initialize();
        Assert.Null(device.DeviceUuid);
        Assert.False(File.Exists(Path.Combine(env.SettingsPath, "device.json")));

        File.WriteAllText(Path.Combine(env.SettingsPath, "device.json"), "{\"DeviceUuid\":\"dev-1\"}");
        device.Reload(); // the file watcher may be reloading it at the same moment
        SpinWait.SpinUntil(() => device.DeviceUuid != null, TimeSpan.FromSeconds(5));
        Assert.Equal("dev-1", device.DeviceUuid);
    }
}
