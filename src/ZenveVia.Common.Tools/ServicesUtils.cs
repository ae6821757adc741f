/*
 * Wraps Windows service checks and control in methods that log errors and return a Result instead
 * of throwing. Status checks, start and stop go through ServiceController. Changing the start type
 * calls the service control manager directly through advapi32: it connects to the manager, opens
 * the service with query and change-config rights, changes only the start type, and then closes
 * both handles. TryStart and TryStop send a command only when the service is not already in or
 * moving toward the target state, and then block until it reaches that state or the timeout
 * passes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using CSharpFunctionalExtensions;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public static class ServicesUtils
    {
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_QUERY_CONFIG = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        /// <summary>
        /// Passed for the service type and the error control so that ChangeServiceConfig leaves
        /// both unchanged.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ChangeServiceConfig(
            IntPtr hService,
            uint nServiceType,
            uint nStartType,
            uint nErrorControl,
            string lpBinaryPathName,
            string lpLoadOrderGroup,
            IntPtr lpdwTagId,
            [In] char[] lpDependencies,
            string lpServiceStartName,
            string lpPassword,
            string lpDisplayName);
        [DllImport("advapi32.dll")]
        private static extern int CloseServiceHandle(IntPtr hSCObject);
        /// <summary>
        /// Gives Ok(true) only for Disabled; Manual and Automatic both give Ok(false). serviceName
        /// starts empty so the error log still has a value when reading ServiceName itself throws.
        /// </summary>
        public static Result<bool> TryCheckIfDisabled(this ServiceController sc)
        {
            var serviceName = "";
            try
            {
                serviceName = sc.ServiceName;
                
                return Result.Ok(sc.StartType == ServiceStartMode.Disabled);
            }
            catch (Exception e)
            {
                Log.Error(e, @"Error while checking {serviceName} service status", serviceName);
                return Result.Fail<bool>(e.Message);
            }
        }
        #pragma warning disable CA1416
        public static Result<bool> TryCheckIfExists(string serviceName)
        {
            try
            {
                // Matching ignores case, so "Spooler" and "spooler" both count as present; a
                // failure to list services becomes a Fail rather than Ok(false).
                return Result.Ok(ServiceController.GetServices().Any(sc =>
                    String.Equals(sc.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception e)
            {
                Log.Error(e, @"Error while checking if {serviceName} exists", serviceName);
                return Result.Fail<bool>(e.Message);
            }
        }
        #pragma warning restore CA1416
        public static Result<bool> TryCheckIfRunning(this ServiceController sc)
        {
            // Only Running counts; a service in StartPending gives Ok(false).
            var result = sc.Status == ServiceControllerStatus.Running;
            return Result.Ok(result);
        }
        #pragma warning disable CA1416
        public static Result TryStart(this ServiceController sc, TimeSpan timeout)
        {
            var serviceName = "";
            try
            {
                serviceName = sc.ServiceName;
                // A service that is already running or starting gets no second Start call, which
                // would throw; the wait below runs in both cases.
                if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                {
                    Log.Debug(@"Service {serviceName} is going to start", serviceName);
                    sc.Start();
                }
                Log.Debug(@"Service {serviceName} is starting", serviceName);
                // On timeout WaitForStatus throws, and the catch turns that into a Fail, so a
                // service that starts slowly is reported as a failure.
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                Log.Debug(@"Service {serviceName} started", serviceName);
                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error(e, @"Error while trying to start service {serviceName}", serviceName);
                return Result.Fail(e.Message);
            }
        }
        public static Result TryStop(this ServiceController sc, TimeSpan timeout)
        {
            var serviceName = "";
            try
            {
                serviceName = sc.ServiceName;
                // Mirrors TryStart: no Stop call for a service that is already stopped or
                // stopping, but the wait still runs.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                {
                    Log.Debug(@"Service {serviceName} is going to stop", serviceName);
                    sc.Stop();
                }
                Log.Debug(@"Service {serviceName} is stopping", serviceName);
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                Log.Debug(@"Service {serviceName} stopped", serviceName);
                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error(e, @"Error while trying to stop service {serviceName}", serviceName);
                return Result.Fail(e.Message);
            }
        }
        #pragma warning restore CA1416
        /// <summary>
        /// Changes only the start type of the named service; every failure, a blank name included,
        /// is logged and returned as Fail.
        /// </summary>
        public static Result TryChangeStartMode(string serviceName, ServiceStartMode startMode)
        {
            var scmHandle = IntPtr.Zero;
            var svcHandle = IntPtr.Zero;

            try
            {
                if (string.IsNullOrWhiteSpace(serviceName))
                {
                    throw new ArgumentNullException(nameof(serviceName));
                }

                // Null machine and database names select the local machine and its active
                // database; connect rights are enough to open a service afterwards.
                scmHandle = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (scmHandle == IntPtr.Zero)
                {
                    throw new Exception("Failed to obtain a handle to the service control manager database");
                }

                svcHandle = OpenService(scmHandle, serviceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
                if (svcHandle == IntPtr.Zero)
                {
                    throw new Exception("Failed to obtain a handle to service \"" + serviceName + "\"");
                }

                // The cast works because ServiceStartMode values equal the Win32 start type codes,
                // e.g. Manual is 3 and Disabled is 4; the null strings and pointer leave the other
                // settings unchanged.
                if (!ChangeServiceConfig(svcHandle, SERVICE_NO_CHANGE, (uint)startMode, SERVICE_NO_CHANGE, null, null,
                    IntPtr.Zero, null, null, null, null))
                {
                    // Read straight after the failed call, which was declared with SetLastError,
                    // so no other call can overwrite the Win32 error code first.
                    var err = Marshal.GetLastWin32Error().ToString();
                    throw new Exception("Failed to update service configuration for service \"" + serviceName +
                                        "\". ChangeServiceConfig returned error " + err);
                }

                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error(e, @"Error while trying to change service start type");
                return Result.Fail(e.Message);
            }
            finally
            {
                // Each handle is closed in its own try so that a failure on one does not skip the
                // other; a handle still at zero was never opened.
                try
                {
                    if (scmHandle != IntPtr.Zero)
                    {
                        CloseServiceHandle(scmHandle);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, @"Error closing service control manager handle");
                }

                try
                {
                    if (svcHandle != IntPtr.Zero)
                    {
                        CloseServiceHandle(svcHandle);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, @"Error closing service handle");
                }
            }
        }
    }
}
