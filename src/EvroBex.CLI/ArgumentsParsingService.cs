/*
 * Parses command-line arguments into option types that reflection finds by their verb attribute,
 * then runs the parsed verb. The version verb prints the version directly, and every other parsed
 * verb goes to the connection service. Exceptions while running a verb are logged and reported on
 * the console instead of being rethrown. When parsing fails, it prints its own help text, adding a
 * fixed list of extra commands unless help for a known verb was requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CommandLine;
using CommandLine.Text;
using Serilog;
using EvroBex.CLI.Options;
using EvroBex.CLI.Services;

namespace EvroBex.CLI;

public class ArgumentsParsingService : IArgumentsParsingService
{
    private readonly IConsoleService _consoleService;
    private readonly ILogger _logger;
    private readonly ISvcConnectionService _svcConnectionService;
    private readonly IVersionService _versionService;

    public ArgumentsParsingService(ILogger logger, IVersionService versionService, IConsoleService consoleService, ISvcConnectionService svcConnectionService)
    {
        _logger = logger;
        _versionService = versionService;
        _consoleService = consoleService;
        _svcConnectionService = svcConnectionService;
    }

    /// <inheritdoc />
    public async Task ParseAndRun(IEnumerable<string> args)
    {
        var types = LoadVerbs();

        // Setting HelpWriter to null stops the library from printing on its own, so ShowHelp can
        // print customized text; AutoVersion is off because version is its own verb.
        var result = await new CommandLine.Parser(settings =>
            {
                settings.AutoVersion = false;
                settings.AutoHelp = true;
                settings.HelpWriter = null;
            })
            .ParseArguments(args, types)
            .WithParsedAsync<OptionsBase>(Run);

        // NotParsed covers both bad input and help requests, and both end in ShowHelp.
        if (result.Tag == ParserResultType.NotParsed)
        {
            ShowHelp((NotParsed<object>)result);
        }
    }

    private IEnumerable<string> GenerateHelpForOptionsInBrinefenSh()
    {
        var parentVerbs = new (string, string)[]
        {
            ("id", "This displays the ID of the asset."),
            ("uninstall", "This uninstalls Brinefen agent from the asset."),
        };

        // Pads each name to 36 columns so the descriptions line up; "id" becomes "  id" followed
        // by 34 spaces and then its description.
        return parentVerbs.Select(p => "  " + p.Item1.PadRight(36) + p.Item2);
    }

    private string GetApplicationVersion(bool verbose = false)
    {
        return _versionService.GetApplicationVersion(verbose);
    }

    private static string GetVerb(OptionsBase options)
    {
        // Gives an empty string when the options type has no VerbAttribute.
        return options.GetType()
            .GetCustomAttribute<VerbAttribute>()
            ?.Name ?? "";
    }

    private static Type[] LoadVerbs()
    {
        // Every type in this assembly marked with VerbAttribute becomes a verb, so a new verb
        // needs only the attribute.
        return Assembly.GetExecutingAssembly()
            .GetTypes()
            .Where(t =>
                t.GetCustomAttribute<VerbAttribute>() != null)
            .ToArray();
    }

    private void OutputApplicationVersion(VersionOptions versionOptions)
    {
        var version = GetApplicationVersion(versionOptions.Verbose);

        _consoleService.WriteLine(version);
    }

    private async Task Run(OptionsBase options)
    {
        try
        {
            _logger.Information("Command {@command} received", options);

            // The version verb is answered locally, without the connection service.
            if (options is VersionOptions versionOptions)
            {
                OutputApplicationVersion(versionOptions);
                return;
            }

            await _svcConnectionService.Handle(options);
        }
        catch (Exception exception)
        {
            // Exceptions are logged and printed, not rethrown, so ParseAndRun still finishes
            // normally.
            var verb = GetVerb(options);

            _logger.Warning(exception, "({verb}): failure", verb);

            _consoleService.WriteLine($"({verb}): failure");
        }
    }

    private void ShowHelp(NotParsed<object> parserResult)
    {
        HelpText helpText = CommandLine.Text.HelpText.AutoBuild(parserResult);

        helpText.AutoVersion = false;
        helpText.MaximumDisplayWidth = 100;
        helpText.AddDashesToOption = false;
        helpText.Heading = "EvroBex.CLI " + GetApplicationVersion();
        helpText.Copyright = "";

        var errors = parserResult.Errors;

        // Matched is true when "help" names a known verb; the extra command list is then left out.
        var helpRequired = errors.Any(err => err.Tag == ErrorType.HelpVerbRequestedError && ((HelpVerbRequestedError)err).Matched);

        if (!helpRequired)
        {
            helpText.AddPreOptionsText(string.Join("\n\n", GenerateHelpForOptionsInBrinefenSh()));
        }

        _consoleService.WriteLine(helpText.ToString());
    }
}
