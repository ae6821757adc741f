using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Serilog;
using EvroBex.Core.Services;
using EvroBex.UI.Services;

namespace EvroBex.UI;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AvaloniaXamlPreviewCrutch.CommandLineArgs = args;

        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(new MacOsEnvironment().UserLogsPath, "EvroBex.UI.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .MinimumLevel.Information()
            .CreateLogger();

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception e)
        {
            Log.Fatal(e, "UI stopped");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().UseReactiveUI();
}
