using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Serilog;
using SimpleBase;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;

namespace EvroBex.Host;

/// <summary>
///     `--type SetupDevice --pkg-file &lt;path&gt;`: setup data from the installer package name (this host's copy of the
///     ServicingStack.Host one) written to setupdata.json
/// </summary>
public class SetupDataInitializationService : IHostedService
{
    private readonly IFileSystemTools fileSystemTools;
    private readonly IEnvironment environment;
    private readonly IHostApplicationLifetime host;
    private readonly ILogger logger;
    private readonly Options options;

    public SetupDataInitializationService(IFileSystemTools fileSystemTools, IEnvironment environment,
        IHostApplicationLifetime host, ILogger logger, Options options)
    {
        this.host = host;
        this.fileSystemTools = fileSystemTools;
        this.environment = environment;
        this.logger = logger;
        this.options = options;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        logger.Information("Starting Setup Data Initialization");
        Initialize();

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        logger.Information("Stopped Setup Data Initialization");
        return Task.CompletedTask;
    }

    private void Initialize()
    {
        try
        {
            var fileName = Path.GetFileName(options.PkgFile);
            var setupData = ParseSetupDataFromFileName(fileName);
            var json = JsonConvert.SerializeObject(setupData);
            var path = Path.Combine(environment.SettingsPath, "setupdata.json");
            fileSystemTools.WriteAllText(path, json, true);
            logger.Information("written setupdata to {path}: {json}", path, json);
            logger.Information("Going to kill current process");
        }
        catch (Exception err)
        {
            logger.Error(err, "failed to initialize setup data: {message}", err.Message);
        }

        host.StopApplication();
    }

    private SetupData ParseSetupDataFromFileName(string fileName)
    {
        var enableSetupUi = options.EnableSetupUi ?? false;
        try
        {
            var match = Regex.Match(fileName, @"\[\[(\w{10,512})\]\]");

            if (!match.Success)
            {
                logger.Error("In path {path} can't be found setup data.", fileName);
                return new SetupData { EnableSetupUI = enableSetupUi };
            }

            var encodedString = match.Groups[1].Value;
            var pkgKeyString = Encoding.ASCII.GetString(Base32.Rfc4648.Decode(encodedString));
            var entries = pkgKeyString.Split("|", StringSplitOptions.None);

            if (entries.Length != 3)
            {
                logger.Error("Something wrong with decoded base32 data {data}", encodedString);
                return new SetupData { EnableSetupUI = enableSetupUi };
            }

            return new SetupData { ShopKey = entries[0], CustomerId = int.Parse(entries[1]), PolicyId = int.Parse(entries[2]), EnableSetupUI = enableSetupUi };
        }
        catch (Exception err)
        {
            logger.Error(err, "Something wrong with decoded base32 data {data}", fileName);
            return new SetupData { EnableSetupUI = enableSetupUi };
        }
    }
}
