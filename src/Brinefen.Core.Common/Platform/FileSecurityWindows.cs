/*
 * Brings Windows directories, and optionally everything beneath them, to one of two fixed security
 * descriptors, "private" or "read-only for authenticated users", each built from an SDDL string.
 * Each public method picks a directory and file descriptor pair. The non-recursive path sets only
 * the given directory, while the recursive path walks the tree breadth-first with a queue and
 * applies the directory or file descriptor to each entry. Every entry goes through the same
 * sequence: existence check, symbolic-link check, read the current ACL, compare by SDDL text, set,
 * then read back and compare again. Entries whose ACL already matches, and symbolic links, are
 * left untouched and reported as unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSharpFunctionalExtensions;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;
using Serilog.Events;
using Brinefen.Pal.Windows.IO;

namespace Brinefen.Core.Common.Platform
{
	public class FileSecurityWindows : IFileSecurity
	{
		private readonly IFilesService _filesService;
		private readonly ILogger _logger;
		/// <summary>
		/// Cap on how many mismatching entries log their old ACL during one recursive walk; entries
		/// past the cap are only counted.
		/// </summary>
		private const int MaxEntriesWithIncorrectPermissionsToLog = 5;

		public FileSecurityWindows(IFilesService filesService, ILogger logger)
		{
			_filesService = filesService;
			_logger = logger;
		}

		public Result TryMakeDirectoryPrivate(string directoryPath)
		{
			return TryMakeDirectoryPrivate(directoryPath, false);
		}

		/// <summary>
		/// The non-recursive branch always passes logErrors as true, so a mismatching directory
		/// always logs its old ACL; in recursive mode the walk's counter decides.
		/// </summary>
		public Result TryMakeDirectoryPrivate(string directoryPath, bool recursive)
		{
			_logger.Debug(
				"Setting private permissions to directory {DirectoryPath}, recursive = {recursive}",
				directoryPath, recursive);

			if (!recursive)
			{
				return SetAclToDirectory(directoryPath, GetExpectedAclForPrivateDirectory(), true);
			}

			// Passes the factory methods themselves, not their results, so the walk builds a new
			// descriptor object for every entry.
			return SetAclToDirectoryRecursive(directoryPath, GetExpectedAclForPrivateDirectory,
				GetExpectedAclForPrivateFile);
		}

		public Result TryMakeDirectoryReadOnlyForAuthenticatedUsers(string directoryPath)
		{
			return TryMakeDirectoryReadOnlyForAuthenticatedUsers(directoryPath, false);
		}

		public Result TryMakeDirectoryReadOnlyForAuthenticatedUsers(string directoryPath, bool recursive)
		{
			_logger.Debug(
				"Setting read-only permissions to directory {DirectoryPath}, recursive = {recursive}",
				directoryPath,
				recursive);

			if (!recursive)
			{
				return SetAclToDirectory(directoryPath,
					GetExpectedAclForReadOnlyForAuthenticatedUsersDirectory(),
					true);
			}

			return SetAclToDirectoryRecursive(directoryPath,
				GetExpectedAclForReadOnlyForAuthenticatedUsersDirectory,
				GetExpectedAclForReadOnlyForAuthenticatedUsersFile);
		}

		/// <summary>
		/// Applies directoryAclFactory to the start directory and every subdirectory, and
		/// fileAclFactory to every file, level by level through a queue instead of recursion. A
		/// failure on one entry is logged as a warning and makes the final result fail, but the
		/// walk continues with the remaining entries.
		/// </summary>
		private Result SetAclToDirectoryRecursive(string directoryPath,
			Func<System.Security.AccessControl.DirectorySecurity> directoryAclFactory,
			Func<System.Security.AccessControl.FileSecurity> fileAclFactory)
		{
			// Counts entries whose ACL was rewritten; while it is below the cap, the next entry
			// may log its old ACL. Example: if 8 entries are rewritten, entries 1 to 5 log their
			// ACL, and the closing warning reports 3 more.
			var entriesWithIncorrectPermissions = 0;
			var directoriesQueue = new Queue<string>();
			directoriesQueue.Enqueue(directoryPath);
			var success = true;
			while (directoriesQueue.Count > 0)
			{
				var currentDirectory = directoriesQueue.Dequeue();

				var directoryExpectedAcl = directoryAclFactory();
				// The counter advances only on a successful true result, meaning the ACL was
				// rewritten; unchanged entries, symbolic links and failures are not counted.
				SetAclToDirectory(currentDirectory, directoryExpectedAcl, entriesWithIncorrectPermissions < MaxEntriesWithIncorrectPermissionsToLog)
					.OnSuccessAndTrue(() => entriesWithIncorrectPermissions++)
					.MapError($"Failed to set ACL to directory {currentDirectory}")
					.OnFailureLog(_logger, LogEventLevel.Warning)
					.OnFailure(() => success = false);

				// Children are enumerated even when setting the ACL on currentDirectory failed, so
				// one failing directory does not stop its subtree from being processed.
				foreach (var fileSystemInfoResult in _filesService.EnumerateFileSystemInfos(currentDirectory))
				{
					// An entry that cannot be read is logged and skipped without marking the walk
					// as failed.
					if (fileSystemInfoResult.IsFailure)
					{
						fileSystemInfoResult.MapError("Failed to enumerate file system infos")
							.OnFailureLog(_logger, LogEventLevel.Warning);
						continue;
					}

					var fileSystemInfo = fileSystemInfoResult.Value;
					// Subdirectories are queued for a later iteration, which gives breadth-first
					// order; entries that are neither directories nor files are ignored.
					if (fileSystemInfo is IDirectoryInfo directoryInfo)
					{
						directoriesQueue.Enqueue(directoryInfo.FullName);
					}
					else if (fileSystemInfo is IFileInfo fileInfo)
					{
						var fileExpectedAcl = fileAclFactory();
						SetAclToFile(fileInfo.FullName, fileExpectedAcl, entriesWithIncorrectPermissions < MaxEntriesWithIncorrectPermissionsToLog)
							.OnSuccessAndTrue(() => entriesWithIncorrectPermissions++)
							.MapError($"Failed to set ACL to file {fileInfo.FullName}")
							.OnFailureLog(_logger, LogEventLevel.Warning)
							.OnFailure(() => success = false);
					}
				}
			}

			// Only entries beyond the cap are reported here, because the earlier ones already
			// logged their own ACL.
			if (entriesWithIncorrectPermissions > MaxEntriesWithIncorrectPermissionsToLog)
			{
				_logger.Warning("Additional {count} entries with incorrect permissions were found, but not logged",
					entriesWithIncorrectPermissions - MaxEntriesWithIncorrectPermissionsToLog);
			}

			return Result.Create(success, $"Failed to set ACL to directory {directoryPath} recursively");
		}

		/// <summary>
		/// Returns Ok(true) when the ACL was rewritten and read back equal to acl. Returns
		/// Ok(false) when it already matched or the path is a symbolic link. Fails when the
		/// directory is missing, any filesystem call fails, or the read-back differs.
		/// </summary>
		private Result<bool> SetAclToDirectory(string directoryPath,
			System.Security.AccessControl.DirectorySecurity acl, bool logErrors)
		{
			return _filesService.DirectoryExists(directoryPath)
				.MapError($"Failed to check if directory {directoryPath} exists")
				.OnSuccessTry(exists =>
				{
					if (!exists)
					{
						return Result.Fail<bool>($"Directory {directoryPath} does not exist");
					}

					return _filesService.TryGetIsSymbolicLink(directoryPath)
						.MapError($"Failed to check if directory {directoryPath} is a symbolic link")
						.OnSuccess(isSymbolicLink =>
						{
							// Symbolic links are skipped and reported as unchanged, so their ACL
							// is never set through this method.
							if (isSymbolicLink)
							{
								return Result.Ok(false);
							}
							
							return _filesService.TryGetDirectoryAcl(directoryPath)
								.MapError("Failed to get directory ACL")
								.OnSuccess(currentAcl =>
								{
									// Comparing before writing avoids a write when the ACL already
									// matches.
									if (AreEqual(currentAcl, acl))
									{
										return Result.Ok(false);
									}

									if (logErrors)
									{
										_logger.Warning(
											"Directory {directoryPath} doesn't have expected ACL, current ACL is: {@acl}",
											directoryPath,
											currentAcl.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All));
									}

									// After setting, the ACL is read again and compared. A write
									// that was accepted but did not produce exactly acl still ends
									// as the failure "ACL is not changed correctly".
									return _filesService.TrySetDirectoryAcl(directoryPath, acl)
										.MapError("Failed to set directory ACL")
										.OnSuccess(() => _filesService.TryGetDirectoryAcl(directoryPath)
											.MapError("Failed to get directory ACL"))
										.OnSuccess(currentAclAfterSet => Result.Create(AreEqual(currentAclAfterSet, acl),
											"ACL is not changed correctly"))
										.OnSuccess(() => true);
								});
						});
				});
		}
		
		/// <summary>
		/// Same sequence and same three outcomes as SetAclToDirectory, using the file existence
		/// check and the file ACL calls.
		/// </summary>
		private Result<bool> SetAclToFile(string filePath, System.Security.AccessControl.FileSecurity acl, bool logErrors)
		{
			return _filesService.FileExists(filePath)
				.MapError($"Failed to check if file {filePath} exists")
				.OnSuccessTry(exists =>
				{
					if (!exists)
					{
						return Result.Fail<bool>($"File {filePath} does not exist");
					}

					return _filesService.TryGetIsSymbolicLink(filePath)
						.MapError($"Failed to check if file {filePath} is a symbolic link")
						.OnSuccess(isSymbolicLink =>
						{
							if (isSymbolicLink)
							{
								return Result.Ok(false);
							}
							
							return _filesService.TryGetFileAcl(filePath)
								.MapError("Failed to get file ACL")
								.OnSuccess(currentAcl =>
								{
									if (AreEqual(currentAcl, acl))
									{
										return Result.Ok(false);
									}

									if (logErrors)
									{
										_logger.Warning(
											"File {filePath} doesn't have expected ACL, current ACL is: {@acl}", filePath,
											currentAcl.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All));
									}

									return _filesService.TrySetFileAcl(filePath, acl).MapError("Failed to set file ACL")
										.OnSuccess(() => _filesService.TryGetFileAcl(filePath)
											.MapError("Failed to get file ACL"))
										.OnSuccess(currentAclAfterSet => Result.Create(AreEqual(currentAclAfterSet, acl),
											"ACL is not changed correctly"))
										.OnSuccess(() => true);
								});
						});
				});
		}

		/// <summary>
		/// A new descriptor object is parsed from the SDDL string on every call, so no two callers
		/// share one instance.
		/// </summary>
		private static System.Security.AccessControl.DirectorySecurity GetExpectedAclForPrivateDirectory()
		{
			var acl = new System.Security.AccessControl.DirectorySecurity();
			var sddl = "O:BAG:BAD:PAI(A;OICI;FA;;;BA)(A;OICI;FA;;;SY)";
			acl.SetSecurityDescriptorSddlForm(sddl);
			return acl;
		}

		private static System.Security.AccessControl.DirectorySecurity GetExpectedAclForReadOnlyForAuthenticatedUsersDirectory()
		{
			var acl = new System.Security.AccessControl.DirectorySecurity();
			var sddl = "O:BAG:BAD:PAI(A;OICI;0x1200a9;;;AU)(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";
			acl.SetSecurityDescriptorSddlForm(sddl);
			return acl;
		}

		/// <summary>
		/// The file descriptors use different SDDL text from the directory ones, so each directory
		/// factory must be paired with its matching file factory.
		/// </summary>
		private static System.Security.AccessControl.FileSecurity GetExpectedAclForPrivateFile()
		{
			var acl = new System.Security.AccessControl.FileSecurity();
			var sddl = "O:BAG:BAD:AI(A;ID;FA;;;SY)(A;ID;FA;;;BA)";
			acl.SetSecurityDescriptorSddlForm(sddl);
			return acl;
		}

		private static System.Security.AccessControl.FileSecurity GetExpectedAclForReadOnlyForAuthenticatedUsersFile()
		{
			var acl = new System.Security.AccessControl.FileSecurity();
			var sddl = "O:BAG:BAD:AI(A;ID;0x1200a9;;;AU)(A;ID;FA;;;SY)(A;ID;FA;;;BA)";
			acl.SetSecurityDescriptorSddlForm(sddl);
			return acl;
		}

		/// <summary>
		/// Equality is plain text equality of the SDDL form with all sections. Any textual
		/// difference, including the order of entries, counts as a mismatch and triggers a rewrite.
		/// </summary>
		private static bool AreEqual(System.Security.AccessControl.ObjectSecurity left,
			System.Security.AccessControl.ObjectSecurity right)
		{
			return left.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All) ==
			       right.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All);
		}
	}
}
