/*
 * Enforces fixed access rules on the program's data and install folders and on the registry keys
 * of its three services, then reports any failures. ApplyPermissions runs two passes. The folder
 * pass delegates to IFileSecurity. The service pass rewrites each service key's security
 * descriptor and deletes a Security subkey if one exists. Both passes push error texts through an
 * onFailure callback into one list, and every step is attempted even when an earlier one failed.
 * The only mutable state is the time of the last Fatal report, which limits Fatal reports to one
 * per three hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using CSharpFunctionalExtensions;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;
using Serilog.Events;
using Brinefen.Common;
using Brinefen.Pal.Windows.Security;
using Brinefen.Pal.Windows.Win32;

namespace Brinefen.Core.Common.Platform
{
	public class PermissionsServiceWindows : IPermissionsService
	{
		private readonly IFileSecurity _fileSecurity;
		private readonly IFilesService _filesService;
		private readonly IBrinefenEnvironment _brinefenEnvironment;
		private readonly ITime _time;
		private readonly IRegistry _registry;
		private readonly Func<IRegistrySecurity> _registrySecurityFactory;
		private readonly ILogger _logger;
		/// <summary>
		/// MinValue makes the first failure after start-up always qualify for a Fatal report.
		/// </summary>
		private DateTime _lastTimeReportToRollbar = DateTime.MinValue;
		private readonly TimeSpan _timeSpanBetweenReportsToRollbar = TimeSpan.FromHours(3);

		public PermissionsServiceWindows(
			IFileSecurity fileSecurity,
			IFilesService filesService,
			IBrinefenEnvironment brinefenEnvironment,
			ITime time,
			IRegistry registry,
			Func<IRegistrySecurity> registrySecurityFactory,
			ILogger logger)
		{
			_fileSecurity = fileSecurity;
			_filesService = filesService;
			_brinefenEnvironment = brinefenEnvironment;
			_time = time;
			_registry = registry;
			_registrySecurityFactory = registrySecurityFactory;
			_logger = logger;
		}

		public void ApplyPermissions()
		{
			using (_logger.Scope())
			{
				var issues = new List<string>();
				// Single & evaluates both sides, so services are still processed when the folder
				// pass fails, and both passes add their errors to issues.
				var success = TrySetPermissionsForFolders(error => issues.Add(error)).IsSuccess &
				              TrySetPermissionsForServices(error => issues.Add(error)).IsSuccess;
				if (success)
				{
					return;
				}

				// We get dozens of issues related to file system to Rollbar, each actual case can have thousands
				// or millions of events, we don't need that much data, so we limit it
				var shouldLogToRollbar = LogToRollbarRateLimit();

				// Fatal when the rate limit allows it, otherwise the same message at Warning, so
				// every failing run is logged.
				_logger.Write(
					shouldLogToRollbar ? LogEventLevel.Fatal : LogEventLevel.Warning,
					"Failed to set permissions for our folders and services, errors: {@errors}", issues);

				if (shouldLogToRollbar)
				{
					// The timestamp moves only on a Fatal write. Example: after a Fatal report at
					// 10:00, a failure at 11:00 is logged as Warning, and one at 13:01 is Fatal
					// again.
					_lastTimeReportToRollbar = _time.UtcNow;
				}
			}
		}

		private bool LogToRollbarRateLimit()
		{
			// The comparison is strictly greater than the gap, so a failure exactly three hours
			// after the last Fatal report is still a Warning.
			return _time.UtcNow - _lastTimeReportToRollbar > _timeSpanBetweenReportsToRollbar;
		}

		private Result TrySetPermissionsForFolders(Action<string> onFailure)
		{
			_logger.Debug("Checking access control rules for our folders");
			var success = true;
			// The root itself is set non-recursively; its subdirectories are handled one by one
			// below.
			success &=
				_fileSecurity.TryMakeDirectoryReadOnlyForAuthenticatedUsers(_brinefenEnvironment.ProgramDataPath)
					.MapError("Failed to make ProgramData root folder read-only for authenticated users")
					.OnFailure(onFailure)
					.IsSuccess;

			// Subfolders with these names, matched case-insensitively, are made private together
			// with all their contents, instead of read-only.
			var writableFolders = new List<string>
			{
				"live",
				"logs"
			};

			// Only direct subdirectories of the data folder are listed here; IFileSecurity then
			// processes each one recursively.
			foreach (var directoryResult in _filesService.EnumerateDirectories(_brinefenEnvironment.ProgramDataPath))
			{
				if (directoryResult.IsFailure)
				{
					// An entry that cannot be enumerated passes its error to onFailure and fails
					// the pass, but the loop continues.
					directoryResult.OnFailure(onFailure);
					success = false;
					continue;
				}

				var directory = directoryResult.Value;
				var directoryName = System.IO.Path.GetFileName(directory);
				if (writableFolders.Any(p => p.Equals(directoryName, StringComparison.OrdinalIgnoreCase)))
				{
					success &= _fileSecurity.TryMakeDirectoryPrivate(directory, true)
						.MapError($"Failed to make ProgramData {directoryName} folder private")
						.OnFailure(onFailure)
						.IsSuccess;
				}
				else
				{
					success &=
						_fileSecurity.TryMakeDirectoryReadOnlyForAuthenticatedUsers(directory, true)
							.MapError($"Failed to make ProgramData {directoryName} folder read-only for authenticated users")
							.OnFailure(onFailure)
							.IsSuccess;
				}
			}

			// The install folder is handled last and recursively, regardless of how the data
			// folder went.
			success &=
				_fileSecurity.TryMakeDirectoryReadOnlyForAuthenticatedUsers(_brinefenEnvironment.ProgramFilesPath, true)
					.MapError("Failed to make our ProgramFiles folder read-only for authenticated users")
					.OnFailure(onFailure)
					.IsSuccess;

			if (success)
			{
				_logger.Debug("Access control rules for our folders are correct");
			}

			return Result.Create(success, "Failed to set access control rules for our folders");
		}

		private Result TrySetPermissionsForServices(Action<string> onFailure)
		{
			// Single & runs all three services even when an earlier one fails.
			return Result.Create(TrySetPermissionsForService("Brinefen", onFailure).IsSuccess &
			                     TrySetPermissionsForService("BrinefenLive", onFailure).IsSuccess &
			                     TrySetPermissionsForService("BrinefenOvermind", onFailure).IsSuccess,
				"Failed to set permissions for services");
		}

		private Result TrySetPermissionsForService(string service, Action<string> onFailure)
		{
			// Relative to LocalMachine; for example, "Brinefen" maps to
			// SYSTEM\CurrentControlSet\Services\Brinefen.
			var serviceRegistry = $"SYSTEM\\CurrentControlSet\\Services\\{service}";
			// Both steps run even if setting the key's ACL fails, and each reports its own error.
			return Result.Create(
				TrySetPermissionsForRegistryKey(serviceRegistry)
					.MapError($"Failed to set permissions for registry key {serviceRegistry}")
					.OnFailure(onFailure).IsSuccess &
				TryDeleteSecuritySubKey(serviceRegistry)
					.MapError($"Failed to delete security sub key for registry key {serviceRegistry}")
					.OnFailure(onFailure).IsSuccess,
				$"Failed to set permissions for service {service}");
		}
		
		private Result TrySetPermissionsForRegistryKey(string registryKeyName)
		{
			_logger.Debug("Checking access control rules for registry key {registrySubKey}", registryKeyName);
			// Result.Try turns exceptions thrown while opening, reading or writing the key into a
			// failed result instead of letting them escape.
			return Result
				.Try(() =>
				{
					using var registryKey = _registry.LocalMachine.OpenSubKey(registryKeyName,
						Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree,
						RegistryRights.ChangePermissions | RegistryRights.ReadPermissions);

					// A missing key is logged and treated as success, so a service whose key is
					// absent does not fail the pass.
					if (registryKey == null)
					{
						_logger.Warning("Registry key {registryKey} does not exist", registryKeyName);
						return Result.Ok();
					}

					IRegistrySecurity currentAcl = registryKey.GetAccessControl();
					IRegistrySecurity expectedAcl = GetExpectedAclForReadOnlyForAuthenticatedUsers();
					if (AreEqual(currentAcl, expectedAcl))
					{
						return Result.Ok();
					}

					_logger.Warning("Registry key {registryKey} has unexpected access control rules",
						registryKeyName);
					_logger.Debug(
						"Current access control rules for registry key {registryKey}: {registrySecurity}",
						registryKeyName, currentAcl?.GetSecurityDescriptorSddlForm(AccessControlSections.All));

					// After writing, the descriptor is read back and compared, so a write that did
					// not take effect as given returns a failure.
					registryKey.SetAccessControl(expectedAcl);

					currentAcl = registryKey.GetAccessControl();
					if (AreEqual(currentAcl, expectedAcl))
					{
						return Result.Ok();
					}

					return Result.Fail(
						$"Failed to set access control rules for registry key {registryKeyName}");
				});
		}

		/// <summary>
		/// Each call takes a new descriptor from the factory and fills it from the SDDL string
		/// below.
		/// </summary>
		private IRegistrySecurity GetExpectedAclForReadOnlyForAuthenticatedUsers()
		{
			IRegistrySecurity acl = _registrySecurityFactory();
			var sddl = "O:BAG:BAD:PAI(A;OICI;KR;;;AU)(A;OICI;KA;;;SY)(A;OICI;KA;;;BA)";
			acl.SetSecurityDescriptorSddlForm(sddl);
			return acl;
		}

		private static bool AreEqual(IRegistrySecurity left,
			IRegistrySecurity right)
		{
			// True when both are the same reference or both null, false when only one is null,
			// otherwise compares the full SDDL text.
			return left == right ||
			       left != null && right != null &&
			       left.GetSecurityDescriptorSddlForm(AccessControlSections.All) ==
			       right.GetSecurityDescriptorSddlForm(AccessControlSections.All);
		}
		
		private Result TryDeleteSecuritySubKey(string registryKeyName)
		{
			_logger.Debug("Checking if service {registrySubKey} has a Security sub key", registryKeyName);
			return Result.Try(() =>
			{
				var securitySubKey = $"{registryKeyName}\\Security";
				// Opened with default access only to test existence; a null key means there is
				// nothing to delete.
				using var securitySubKeyRegistryKey = _registry.LocalMachine.OpenSubKey(securitySubKey);
				if (securitySubKeyRegistryKey == null)
				{
					return Result.Ok();
				}

				_logger.Warning("Registry key {registrySubKey} has a Security sub key",
					registryKeyName);
				// Deletes the subkey and everything under it; passing false means a subkey that
				// vanished after the check does not throw.
				_registry.LocalMachine.DeleteSubKeyTree(securitySubKey, false);
				return Result.Ok();
			});
		}
	}
}
