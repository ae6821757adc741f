using System;
using System.IO;
using Serilog;
using EvroBex.Contracts.Desktop;

namespace EvroBex.Core;

public static class FatalErrorHandler
{
    public static string AppName { get; set; }
    public static IEnvironment Environment { get; set; }

    public static void HandleFatalException(object sender, UnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception in {appName}", AppName);
        try
        {
            Directory.CreateDirectory(Environment.LogsPath);
            File.AppendAllText(Path.Combine(Environment.LogsPath, AppName + ".crash.log"), $"{DateTime.Now:O} {e.ExceptionObject}{System.Environment.NewLine}");
        }
        catch (Exception)
        {
            // nothing more can be done while the process goes down
        }

        Log.CloseAndFlush();
    }
}
