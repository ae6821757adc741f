using EvroBex.Contracts.Desktop;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvroBex.Tests;

/// <summary>The agent's folders under a temp folder, so that tests do not touch /Library.</summary>
public sealed class TestEnvironment : IEnvironment, IDisposable
{
    /// <summary>The repository's root; its stubs/bin (the macOS command stand-ins) goes first on PATH, as for runs.</summary>
    public static readonly string RepoRoot = FindRepoRoot();

    static TestEnvironment()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "EvroBex.sln")))
            dir = dir.Parent;
        return dir.FullName;
    }

    public TestEnvironment()
    {
        _ = RepoRoot;
        BrinefenMspRootPath = Directory.CreateTempSubdirectory("evrobex-").FullName;
        foreach (var path in new[] { SettingsPath, LogsPath, ApplicationsRootPath, DownloadPath, ResourcesPath, AppsStorage })
            Directory.CreateDirectory(path);
    }

    public string Username => Environment.UserName;
    public string BrinefenMspRootPath { get; }
    public string HostApplicationPath => Path.Combine(BrinefenMspContentsPath, "MacOS");
    public string ApplicationsRootPath => Path.Combine(BrinefenMspRootPath, "apps");
    public string BrinefenMspContentsPath => Path.Combine(BrinefenMspRootPath, "BrinefenMSP.app", "Contents");
    public string AppsStorage => Path.Combine(BrinefenMspRootPath, "data", "apps");
    public string DownloadPath => Path.Combine(BrinefenMspRootPath, "data", "downloads");
    public string ResourcesPath => Path.Combine(BrinefenMspRootPath, "data", "resources");
    public string LogsPath => Path.Combine(BrinefenMspRootPath, "data", "logs");
    public string UserLogsPath => LogsPath;
    public string UninstallScriptPath => Path.Combine(HostApplicationPath, "servicingstack", "scripts", "uninstall.sh");
    public string SettingsPath => Path.Combine(BrinefenMspRootPath, "data", "settings");

    public void Dispose() => Directory.Delete(BrinefenMspRootPath, true);
}
