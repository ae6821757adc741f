/*
 * Loads the endpoint settings once, at construction, and serves them for the provider's lifetime.
 * After a successful read, null fields are filled from the built-in defaults and the API URL is
 * rewritten. Any read failure leaves the defaults in place, so GetSettings then returns them.
 */
using CSharpFunctionalExtensions;
using Brinefen.Core.Common.Platform;
using Brinefen.Core.Common.Settings.Contracts;

namespace Brinefen.Core.Common.Settings
{
    public class EndpointConfigProvider : IEndpointConfigProvider
    {
        /// <summary>
        /// GetSettings hands out this single static instance on fallback, so a change made to it is
        /// seen by every provider that falls back.
        /// </summary>
        internal static readonly EndpointConfig DefaultEnvironmentConfig = new EndpointConfig
        {
            Environment = "Local",
            ApiUrl = "",
            RollbarToken = "",
        };

        private readonly IConfigService<EndpointConfig> _configService;

        private EndpointConfig _config;

        public EndpointConfigProvider(IConfigService<EndpointConfig> configService, IEndpointConfigPath endpointConfigPath)
        {
            _configService = configService;
            _config = DefaultEnvironmentConfig;
            Initialize(endpointConfigPath.GetFullFilePath());
        }
        
        public EndpointConfig GetSettings() => _config;
        
        private void Initialize(string configFilePath)
        {
            var readConfigFile = _configService.TryReadSettings(configFilePath);

            if (readConfigFile.IsFailure) return;

            ApplyDefaultSettingsIfNecessary(readConfigFile.Value);
            // Runs after the defaults are applied, so ApiUrl is no longer null. Every occurrence
            // of rmm is replaced, case-sensitively; for example, api-rmm.host becomes
            // api-admin.host.
            MakeGenericApiUrlUseAdminIfNecessary(readConfigFile.Value);

            _config = readConfigFile.Value;
        }

        private static void MakeGenericApiUrlUseAdminIfNecessary(EndpointConfig settings) => settings.ApiUrl = settings.ApiUrl?.Replace("rmm", "admin");

        private static void ApplyDefaultSettingsIfNecessary(EndpointConfig readSettings)
        {
            readSettings.Environment = readSettings.Environment ?? DefaultEnvironmentConfig.Environment;
            readSettings.ApiUrl = readSettings.ApiUrl ?? DefaultEnvironmentConfig.ApiUrl;
            readSettings.RollbarToken = readSettings.RollbarToken ?? DefaultEnvironmentConfig.RollbarToken;
        }
    }
}
