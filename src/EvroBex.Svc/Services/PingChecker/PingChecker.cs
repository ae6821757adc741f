using System.Net;
using EvroBex.Contracts.Models;
using EvroBex.Core.Services;
using Flurl.Http;
using Serilog;
using Brinefen.Contracts.Models.ResourceMonitoring;

namespace EvroBex.Svc.Services.PingChecker;

public class PingChecker
{
    private readonly PingCheck pingCheck;
    private readonly IBackendApi backendApi;
    private readonly ILogger logger;
    private readonly IPing.Factory pingFactory;
    private readonly CancellationTokenSource cancellationTokenSource;


    public PingChecker(PingCheck pingCheck, IBackendApi backendApi, ILogger logger, IPing.Factory pingFactory)
    {
        this.pingCheck = pingCheck;
        this.backendApi = backendApi;
        this.logger = logger;
        this.pingFactory = pingFactory;
        cancellationTokenSource = new CancellationTokenSource();
    }

    public void Start()
    {
        _ = Task.Factory.StartNew(() => Loop(cancellationTokenSource.Token), cancellationTokenSource.Token);
    }

    public string Name => pingCheck.Name;

    private async void Loop(CancellationToken token)
    {
        try
        {
            logger.Information("Start system/ping checker `{name}`, type: {type}", pingCheck.Name, pingCheck.CheckType);

            DateTime? firstErrorTime = null;
            while (true)
            {
                token.ThrowIfCancellationRequested();

                var isCheckSuccess = await Check();
                if (isCheckSuccess)
                {
                    if (firstErrorTime != null)
                        logger.Warning("[{name}] back to success.", pingCheck.Name);

                    firstErrorTime = null;
                }
                else if (firstErrorTime == null)
                {
                    firstErrorTime = DateTime.Now;
                    logger.Warning("[{name}] First warning detected.", pingCheck.Name);
                }

                if (firstErrorTime != null)
                {
                    if ((DateTime.Now - firstErrorTime.Value).TotalSeconds >= pingCheck.ScheduleValue)
                    {
                        await backendApi.SendRmmAlert("system_check_trigger", "Alarm for trigger `" + Name + "`");

                        logger.Warning("[{name}] AlarmInvoked. Waiting for {reArmAfter} sec.", pingCheck.Name, pingCheck.ReArmAfter);
                        firstErrorTime = null;

                        await Task.Delay(TimeSpan.FromSeconds(pingCheck.ReArmAfter), token);
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(pingCheck.ScheduleValue), token);
            }
        }
        catch (OperationCanceledException ex)
        {
            if (!ex.CancellationToken.Equals(token))
            {
                Log.Error(ex, "OperationCanceledException from different token during system check: {pingCheckName}`.", pingCheck.Name);
                return;
            }
            Log.Debug("System/ping check has been cancelled: {pingCheckName}", pingCheck.Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unhandled exception during system/ping check `{pingCheckName}`.", pingCheck.Name);
        }
        finally
        {
            if (token.IsCancellationRequested)
                cancellationTokenSource.Dispose();
        }
    }

    private async Task<bool> Check()
    {
        bool result;
        if (pingCheck.CheckType == "ping")
            result = await SystemPing();
        else
            result = await HttpPing();
        return result;
    }

    private async Task<bool> SystemPing()
    {
        var ping = pingFactory();
        try
        {
            var reply = await ping.SendPingAsync(pingCheck.RemoteHost, 10000);
            logger.Information("[{name}] ping to {remoteHost}: {isSuccess}", Name, pingCheck.RemoteHost, reply);
            return reply;
        }
        catch (Exception ex)
        {
            logger.Information("[{name}] ping to {remoteHost}: error {error}", Name, pingCheck.RemoteHost, ex.Message);
            return false;
        }
        finally
        {
            ping.Dispose();
        }
    }

    private async Task<bool> HttpPing()
    {
        try
        {
            var url = pingCheck.RemoteHost;
            if (!url.StartsWith("http"))
                url = $"http://{url}";

            var reply = await url.GetAsync();
            var isSuccess = reply.IsSuccessStatusCode;
            logger.Information("[{name}] http ping to {remoteHost}: {isSuccess}", Name, pingCheck.RemoteHost, isSuccess);
            return isSuccess;
        }
        catch (WebException ex)
        {
            string message;
            try
            {
                using var reader = new StreamReader(ex.Response.GetResponseStream());
                message = await reader.ReadToEndAsync();
            }
            catch
            {
                message = ex.Message;
            }

            logger.Information("[{name}] http ping to {remoteHost}: error, status: {status}, message: {message}", Name, pingCheck.RemoteHost, ex.Status, message);
            return false;
        }
        catch (Exception)
        {
            logger.Information("[{name}] http ping to {remoteHost}: error", Name, pingCheck.RemoteHost);
            return false;
        }
    }

    public void Stop()
    {
        cancellationTokenSource.Cancel();
    }
}
