/*
 * Collects macOS system information by running system_profiler as a shell pipeline, converting its
 * XML plist output to JSON, and mapping each data-type section onto a
 * MacosNativeSystemInformation. GetNativeInfo keeps the first successful result and returns it on
 * later calls unless reload is true. Failures are logged and return null. GetOsArchitecture reads
 * that stored result to choose between ARM64 and X86.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Contracts.Models.NativeInfo;
using EvroBex.Core.Tools;

namespace EvroBex.Svc.Services;

public class MacosNativeInfoService : IMacosNativeInfoService
{
    private readonly ILogger logger;
    private readonly IProcessTools processTools;

    /// <summary>
    /// Null until a load succeeds. A failed reload returns null but leaves the previous value in
    /// place.
    /// </summary>
    private MacosNativeSystemInformation? nativeInfo;

    public MacosNativeInfoService(ILogger logger, IProcessTools processTools)
    {
        this.logger = logger;
        this.processTools = processTools;
    }

    public async Task<MacosNativeSystemInformation?> GetNativeInfo(bool reload = false)
    {
        try
        {
            if (nativeInfo != null && !reload) return nativeInfo;

            // The sed step turns date and data plist elements into string elements before plutil
            // converts the whole plist read from stdin to JSON on stdout.
            var shellCommand = "system_profiler -xml | sed -e 's|<date>|<string>|g;s|</date>|</string>|g;s|<data>|<string>|g;s|</data>|</string>|g' | plutil -convert json -o - -";
			
            (var isSuccess, string rawJson, string error, ProcessInfo process)  = await processTools.CreateProcessAndGetResultAndOutputAsync(shellCommand, timeoutMs: (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
            if (!isSuccess)
            {
                logger.Warning("Failed to retrieve Native Info: exit code is {exitCode}, error is {error}", process.ExitCode, error);
                return null;
            }

            // The converted output is a top-level array with one object per data type.
            var parsedJson = JsonConvert.DeserializeObject<object[]>(rawJson);
            if (parsedJson == null)
            {
                logger.Error("Can't parse native info from {json}", rawJson);
                return null;
            }
			
            return nativeInfo = GetNativeInfoFromSystemProfilerOutput(parsedJson);
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to retrieve Native Info");
            return null;
        }
		
    }

    public async Task<OsArchitecture> GetOsArchitecture()
    {
        if (await GetNativeInfo() == null) return OsArchitecture.X86;
        // This uses the stored result without reloading. ARM64 is chosen only when the first
        // display's vendor matches this exact string. A missing or empty display section, another
        // vendor, or a failed load all give X86.
        return nativeInfo!.SPDisplaysDataType?.FirstOrDefault()?.SpdisplaysVendor == "sppci_vendor_Apple"
            ? OsArchitecture.ARM64
            : OsArchitecture.X86;
    }

    static MacosNativeSystemInformation GetNativeInfoFromSystemProfilerOutput(IEnumerable<object> rawNativeInfo)
    {
        var nativeInfo = new MacosNativeSystemInformation();
        // The elements are Json.NET tokens, so the string indexer and ToObject work through
        // dynamic binding. Null entries are skipped.
        foreach (dynamic rawInfo in rawNativeInfo)
        {
            if (rawInfo == null) continue;
			
            string dataType = (string)rawInfo["_dataType"];

            // Unlisted data types are ignored. A repeated data type overwrites the earlier one,
            // and a section without _items sets its property to null.
            switch (dataType)
            {
                case "SPFirewallDataType":
                    nativeInfo.SPFirewallDataType = rawInfo._items?.ToObject<SPFirewallDataType[]>();
                    break;
                case "SPSoftwareDataType":
                    nativeInfo.SPSoftwareDataType = rawInfo._items?.ToObject<SPSoftwareDataType[]>();
                    break;
                case "SPHardwareDataType":
                    nativeInfo.SPHardwareDataType = rawInfo._items?.ToObject<SPHardwareDataType[]>();
                    break;
                case "SPDisplaysDataType":
                    nativeInfo.SPDisplaysDataType = rawInfo._items?.ToObject<SPDisplaysDataType[]>();
                    break;
                // NVMe entries are stored as SsdControllers rather than under their data-type
                // name.
                case "SPNVMeDataType":
                    nativeInfo.SsdControllers = rawInfo._items?.ToObject<SsdController[]>();
                    break;
                case "SPApplicationsDataType":
                    nativeInfo.SPApplicationsDataType = rawInfo._items?.ToObject<SPApplicationsDataType[]>();
                    break;
                case "SPStorageDataType":
                    nativeInfo.SPStorageDataType = rawInfo._items?.ToObject<SPStorageDataType[]>();
                    break;
                case "SPNetworkDataType":
                    nativeInfo.SPNetworkDataType = rawInfo._items?.ToObject<SPNetworkDataType[]>();
                    break;
                case "SPInstallHistoryDataType":
                    nativeInfo.SPInstallHistoryDataType = rawInfo._items?.ToObject<SPInstallHistoryDataType[]>();
                    break;
                case "SPiBridgeDataType":
                    nativeInfo.SPiBridgeDataType = rawInfo._items?.ToObject<SPiBridgeDataType[]>();
                    break;
            }
        }
        return nativeInfo;
    }
}
