/*
 * Parses command-line arguments into verb option objects found by reflection, then runs the
 * matching action. A successful parse goes to Run, which prints the version for the version verb
 * and passes every other verb to the service connection. Any exception there is logged and shown
 * as a one-line failure rather than thrown. A failed parse, including help requests, goes to
 * ShowHelp, which builds and prints the help text itself.
 */
using CommandLine;
using CommandLine.Text;
using Serilog;
using EvroBex.CLI.Options;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using EvroBex.CLI.Services;
using Serilog.Events;
using Serilog.Filters;
using EvroBex.Contracts.Svc;

namespace EvroBex.CLI.Services
{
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

        public async Task ParseAndRun(IEnumerable<string> args)
        {
            var verbList = LoadVerbs();
            var result = await new Parser(settings => {
                settings.AutoVersion = false;
                settings.AutoHelp = true;
                // With no help writer the library prints nothing during parsing, so the help from
                // ShowHelp is the only help output.
                settings.HelpWriter = null;
            })
            .ParseArguments(args, verbList)
            .WithParsedAsync<OptionsBase>(Run);

            // NotParsed covers parse errors as well as help requests, and the cast holds because
            // parsing by type list yields a result of object.
            if (result.Tag == ParserResultType.NotParsed)
            {
                ShowHelp((NotParsed<object>)result);
            }
        }

        /// <summary>
        /// Each line is two spaces, the name padded to 36 columns, then the description; for
        /// example "id" is followed by 34 spaces.
        /// </summary>
        private IEnumerable<string> GenerateHelpForOptionsInBrinefenSh() => new (string, string)[]
        {
            ("id", "This displays the ID of the asset."),
            ("uninstall", "This uninstalls Brinefen agent from the asset.")
        }
        .Select(p => "  " + p.Item1.PadRight(36) + p.Item2);

        private string GetApplicationVersion(bool verbose = false) => _versionService.GetApplicationVersion(verbose);

        private static string GetVerb(OptionsBase options)
        {
            // Returns an empty string when the options type has no VerbAttribute, so the failure
            // message still formats.
            return options.GetType().GetCustomAttribute<VerbAttribute>()?.Name ?? "";
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "Types we are loading are used in the code and will not be trimmed")]
        private static Type[] LoadVerbs()
        {
            // Every type in this assembly with VerbAttribute becomes a verb, so a new options
            // class is registered just by adding the attribute; Run is called only for types
            // deriving from OptionsBase.
            return Assembly.GetExecutingAssembly().GetTypes().Where(t => t.GetCustomAttribute<VerbAttribute>() != null).ToArray();
        }

        private void OutputApplicationVersion(VersionOptions versionOptions)
        {
            var applicationVersion = GetApplicationVersion(versionOptions.Verbose);
            _consoleService.WriteLine(applicationVersion);
        }

        private async Task Run(OptionsBase options)
        {
            try
            {
                _logger.Information("Command {@command} received", options);
                
                // The version verb is answered locally and never reaches the service connection.
                if (options is VersionOptions vo)
                {
                    OutputApplicationVersion(vo);
                    return;
                }

                await _svcConnectionService.Handle(options);
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown, so ParseAndRun completes normally; the exception
                // details go only to the log.
                var verb = GetVerb(options);
                _logger.Warning(ex, "({verb}): failure", verb);
                _consoleService.WriteLine($"({verb}): failure");
            }
        }

        private void ShowHelp(NotParsed<object> parserResult)
        {
            var helpText = HelpText.AutoBuild(parserResult, 80);
            helpText.AutoVersion = false;
            helpText.MaximumDisplayWidth = 100;
            helpText.AddDashesToOption = false;
            helpText.Heading = "EvroBex.CLI " + GetApplicationVersion(verbose: false);
            helpText.Copyright = "";

            // The extra command list is added to general help, but not when help was requested for
            // a verb that matched.
            if (!parserResult.Errors.Any(err => err.Tag == ErrorType.HelpVerbRequestedError && ((HelpVerbRequestedError)err).Matched))
            {
                helpText.AddPreOptionsText(string.Join("\n\n", GenerateHelpForOptionsInBrinefenSh()));
            }

            _consoleService.WriteLine(helpText.ToString());
        }
    }
}
