/*
 * Handles the pkg-file mode: it pulls setup values out of the package file name, writes them as
 * setupdata.json in the settings directory and then stops the host so the process exits. The
 * values travel as a Base32 token inside double brackets in the file name, holding three
 * pipe-separated fields. Any parse failure still produces a record carrying only the
 * enable-setup-ui flag, which is written in place of the full data.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Contracts.ServicingStack;
using EvroBex.Core.Tools;

namespace EvroBex.ServicingStack.Host
{
  [UsedImplicitly]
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

      // StopApplication runs after both success and failure, so this mode always ends after one
      // pass.
      host.StopApplication();
    }

    [NotNull]
    private SetupData ParseSetupDataFromFileName([NotNull] string fileName)
    {
      try
      {
        // The token is 10 to 512 word characters between [[ and ]]; only the first match is used.
        var match = Regex.Match(fileName, @"\[\[(\w{10,512})\]\]");

        if (!match.Success)
        {
          logger.Error("In path {path} can't be found setup data.", fileName);
          return new SetupData { EnableSetupUI = options.EnableSetupUI };
        }

        var encodedString = match.Groups[1].Value;
        var pkgKeyString = Encoding.ASCII.GetString(Base32Tools.FromBase32String(encodedString));
        // Example: a decoded text k|12|7 gives ShopKey k, CustomerId 12 and PolicyId 7; two or
        // four fields are rejected.
        var entries = pkgKeyString.Split("|", StringSplitOptions.None);

        if (entries.Length != 3)
        {
          logger.Error("Something wrong with decoded base32 data {data}", encodedString);
          return new SetupData { EnableSetupUI = options.EnableSetupUI };
        }

        // A non-numeric id makes int.Parse throw, which lands in the catch below and yields the
        // fallback record.
        return new SetupData { ShopKey = entries[0], CustomerId = int.Parse(entries[1]), PolicyId = int.Parse(entries[2]), EnableSetupUI = options.EnableSetupUI };
      }
      catch (Exception err)
      {
        logger.Error(err, "Something wrong with decoded base32 data {data}", fileName);
        return new SetupData { EnableSetupUI = options.EnableSetupUI };
      }
    }
  }
}
