using Brinefen.Agent.IPC.NamedPipe;
using Brinefen.Agent.IPC.NamedPipe.Json;
using EvroBex.CLI;
using EvroBex.CLI.Services;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.Desktop.Messages.Cli;
using EvroBex.Core.Tools;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;

namespace EvroBex.Tests;

public class CliTests
{
    private readonly StringWriter _output = new();

    private Task<string> RunCli(TestEnvironment env, params string[] args) => RunCli(env, "", _output, args);

    /// <summary>The CLI's services as its Program joins them, on a temp settings folder; output captured; pipe names after a prefix.</summary>
    internal static async Task<string> RunCli(TestEnvironment env, string pipePrefix, StringWriter output, string[] args)
    {
        var clients = new List<NamedPipeClient<CliMessageTypes>>(); // closed after the verb, as when the CLI process ends
        var provider = new ServiceCollection()
            .AddSingleton<ILogger>(Logger.None)
            .AddSingleton<IConsoleService, ConsoleService>()
            .AddSingleton<IFileSystemTools, FileSystemTools>()
            .AddSingleton<IApplicationInfoTools, ApplicationInfoTools>()
            .AddSingleton<ISettingsPathEnvironment>(env)
            .AddSingleton<IVersionService, VersionService>()
            .AddSingleton<ISvcConnectionService, SvcConnectionService>()
            .AddSingleton<IMessageFactory>(new JsonMessageFactory())
            .AddSingleton<IPCSettingsMac>()
            .AddSingleton<IArgumentsParsingService, ArgumentsParsingService>()
            .AddSingleton<INamedPipeClient<CliMessageTypes>.Factory>(sp => name =>
            {
                clients.Add(new NamedPipeClient<CliMessageTypes>(pipePrefix + name, sp.GetService<ILogger>(), sp.GetService<IMessageFactory>(), sp.GetService<IPCSettingsMac>()));
                return clients[^1];
            })
            .BuildServiceProvider();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            await provider.GetService<IArgumentsParsingService>().ParseAndRun(args);
        }
        finally
        {
            Console.SetOut(console);
            clients.ForEach(c => c.Dispose());
        }

        return output.ToString();
    }

    [Fact]
    public async Task Version_PrintsTheInstalledVersions()
    {
        using var env = new TestEnvironment();
        File.WriteAllText(Path.Combine(env.SettingsPath, "versions.json"), "{\"cli\":\"1.0.0\",\"svc\":\"3.1.0\",\"host\":\"2.0.5\"}");

        Assert.Equal("3.1.0", (await RunCli(env, "version")).Trim());
        var verbose = await RunCli(env, "version", "--verbose");
        Assert.Contains("- host 2.0.5", verbose);
        Assert.Contains("- svc 3.1.0", verbose);
    }

    [Fact]
    public async Task Help_ListsEveryVerb_AndAnUnknownVerbOrAMissingOptionIsRefused()
    {
        using var env = new TestEnvironment();
        var help = await RunCli(env, "--help");
        foreach (var verb in new[] { "rmm-alert", "close-rmm-alert", "display-alert", "log-activity", "get-screen-capture", "send-email", "upload-file",
                     "set-asset-field", "create-brinefen-ticket", "create-brinefen-ticket-comment", "create-brinefen-ticket-timer-entry",
                     "update-brinefen-ticket", "broadcast-message", "permissions" })
            Assert.Contains(verb + " ", help);

        Assert.Contains("Verb 'bogus' is not recognized", await RunCli(env, "bogus"));
        Assert.Contains("Required option 'body' is missing", await RunCli(env, "rmm-alert", "--category", "disk"));
    }

    [Fact]
    public async Task RmmAlert_FailsWithoutTheService()
    {
        using var env = new TestEnvironment();
        Assert.Contains("(rmm-alert): failure", await RunCli(env, "rmm-alert", "--category", "disk", "--body", "full"));
    }

    [Fact]
    public async Task RmmAlert_IsSentOverThePipe_AndTheAnswerPrinted()
    {
        using var env = new TestEnvironment();
        var settings = new IPCSettingsMac();
        using var server = new NamedPipeServer<CliMessageTypes>("com.brinefen.cli", Logger.None, new JsonMessageFactory(), settings);
        CreateRmmAlert received = null;
        server.MessageReceived += async (_, message) =>
        {
            received = message.To<CreateRmmAlert>();
            await server.SendMessage(message.Type, new CliResult(true), message.MessageId);
        };
        Assert.True(server.Initialize());

        var output = await RunCli(env, "rmm-alert", "--category", "disk", "--body", "disk is full");

        Assert.Contains("(rmm-alert): success", output);
        Assert.Equal("disk", received.Category);
        Assert.Equal("disk is full", received.Body);
    }
}
