using System.Data.Common;
using Microsoft.Data.Sqlite;
using Nito.AsyncEx;
using Serilog;
using EvroBex.Contracts.Desktop.Messages;
using EvroBex.Core.DesktopMessaging;
using Brinefen.Agent.IPC.NamedPipe;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;

namespace EvroBex.Svc.Services.Splashtop;

public class SplashtopPermissionsService : ISplashtopPermissionsService, IDesktopMessageHandler
{
    private readonly IBackendApi _backendApi;
    private readonly ILogger _logger;
    private readonly IMacosNativeLib _nativeLib;
    private readonly Version _macos1014 = new(10, 14);
    private readonly Version _macos1015 = new(10, 15);
    private int _errorsCounter;
    private bool? _lastValue;
    private int _setLastValueCounter;
    private readonly AsyncLock _setLastValueLock = new();

    public SplashtopPermissionsService(
        ILogger logger,
        IBackendApi backendApi,
        IMacosNativeLib nativeLib)
    {
        _logger = logger;
        _backendApi = backendApi;
        _nativeLib = nativeLib;
    }

    public DesktopMessageTypes[] MessageTypes => new[]
        { DesktopMessageTypes.GetSplashtopPermissions };

    public async Task Invoke(IConnection<DesktopMessageTypes> connection, MessageBase<DesktopMessageTypes> message)
    {
        await connection.SendMessageSafe(
            DesktopMessageTypes.GetSplashtopPermissions,
            new SplashtopPermissions
            {
                Value = await IsSplashtopHasPermissions()
            }, message.MessageId);
    }

    public async Task SendPermissionsToBackendIfNeeded(bool force = false)
    {
        var res = await IsSplashtopHasPermissionsImpl();
        if (res == null)
            return;

        await SetLastValue(res.Value, force);
    }

    public async Task<bool?> IsSplashtopHasPermissions()
    {
        var res = await IsSplashtopHasPermissionsImpl();
        if (res != null)
            SetLastValue(res.Value);

        return res;
    }

    private static async Task<Dictionary<string, bool>> GetSplashtopPermissionsDictionary()
    {
        await using var connection =
            new SqliteConnection("Data Source='/Library/Application Support/com.apple.TCC/TCC.db'");
        connection.Open();

        var legacyColumnCommand = connection.CreateCommand();
        // support for old and new mac tcc table permission architecture (auth_value vs allowed column)
        legacyColumnCommand.CommandText =
            "SELECT COUNT(*) AS cnt FROM pragma_table_info('access') WHERE name='allowed'";
        var legacyColumn = await legacyColumnCommand.ExecuteScalarAsync() as long?;
        var isLegacyDataSchema = legacyColumn != 0;

        var command = connection.CreateCommand();

        command.CommandText = isLegacyDataSchema
            ? "SELECT service, allowed FROM access WHERE client = 'com.splashtop.Splashtop-Streamer'"
            : "SELECT service, auth_value FROM access WHERE client = 'com.splashtop.Splashtop-Streamer'";

        await using var reader = await command.ExecuteReaderAsync();


        var dict = new Dictionary<string, bool>();
        while (await reader.ReadAsync())
        {
            var service = reader.GetString(0);
            var value = reader.GetString(1);

            var val = isLegacyDataSchema ? value == "1" : value == "2";
            dict.Add(service, val);
        }

        return dict;
    }

    private async Task<bool?> IsSplashtopHasPermissionsImpl()
    {
        try
        {
            var dict = await GetSplashtopPermissionsDictionary();

            var osVersion = _nativeLib.GetOsVersion();
            var accessibilityOk = osVersion < _macos1014 || dict.GetValueOrDefault("kTCCServiceAccessibility", false);
            var screenCaptureOk = osVersion < _macos1015 || dict.GetValueOrDefault("kTCCServiceScreenCapture", false);
            return accessibilityOk && screenCaptureOk;
        }
        catch (SqliteException e)
        {
            _logger.Warning("Failed to check splashtop permissions: {Message}", e.Message);
            return null;
        }
        catch (IOException e)
        {
            _logger.Warning("Failed to check splashtop permissions: {Message}", e.Message);
            return null;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to check splashtop permissions");
            return false;
        }
    }

    private async Task<bool> SendPermissionsToBackend(bool value)
    {
        try
        {
            await _backendApi.NotifySplashtopPermissionsChanged(value);

            _logger.Information("Sent splashtop permissions as {value}", value);
            _errorsCounter = 0;
            return true;
        }
        catch (Exception e)
        {
            if (_errorsCounter++ > 50)
            {
                _logger.Error(e, "Failed to send splashtop permissions to backend");
                _errorsCounter = 0;
            }
            else
            {
                _logger.FlurlAsWarningOtherwiseError(e, "Failed to send splashtop permissions to backend");
            }

            return false;
        }
    }

    private async Task SetLastValue(bool newValue, bool forceSendToBackend = false)
    {
        using var _ = await _setLastValueLock.LockAsync();
        if ((_lastValue != newValue) || forceSendToBackend)
        {
            var sent = await SendPermissionsToBackend(newValue);
            if (sent)
            {
                _lastValue = newValue;
            }
        }

        if (_setLastValueCounter++ > 100)
        {
            _logger.Information("Splashtop permissions: {Permissions}", _lastValue);
            _setLastValueCounter = 0;
        }
    }
}
