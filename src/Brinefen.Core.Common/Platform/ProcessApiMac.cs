/*
 * Runs shell commands on macOS through /bin/bash -c and returns their standard output and error,
 * interleaved in one string. CreateProcess builds the command line, optionally wrapping it to run
 * as another user found through dscl. CreateProcessAndSubscribeToOutput attaches handlers that
 * append to a shared StringBuilder under a lock. CreateProcessAndGetOutputAsync starts the
 * process, begins reading, and waits on a background task.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Serilog;

namespace Brinefen.Core.Common.Platform
{
	public class ProcessApiMac : IProcessApi
	{
		private readonly ILogger _logger;

		public ProcessApiMac(ILogger logger)
		{
			_logger = logger;
		}

		public Task<string> CreateProcessAndGetOutputAsync(string cmd, string? workingDir = null, string? asUser = null, bool useShellExecute = false)
		{
			var (process, sb) = CreateProcessAndSubscribeToOutput(cmd, workingDir, asUser, useShellExecute);
			// The async reads must begin after Start; with useShellExecute nothing is redirected,
			// so the returned string is empty.
			process.Start();
			if (!useShellExecute)
			{
				process.BeginErrorReadLine();
				process.BeginOutputReadLine();
			}

			return Task.Run(() =>
			{
				process.WaitForExit();
				process.Dispose();
				// This lock pairs with the one in the handlers, since output and error events
				// arrive on other threads.
				lock (sb)
				{
					return sb.ToString();
				}
			});
		}

		private (Process process, StringBuilder sb) CreateProcessAndSubscribeToOutput(string cmd, string? workingDir = null, string? asUser = null, bool useShellExecute = false)
		{
			Process process = CreateProcess(cmd, workingDir, asUser ,useShellExecute);

			var sb = new StringBuilder();

			if (useShellExecute)
			{
				return (process, sb);
			}
			process.OutputDataReceived += (_, d) =>
			{
				lock (sb)
				{
					// At end of stream Data is null, and AppendLine then adds only a line break.
					sb.AppendLine(d.Data);
				}
			};
			process.ErrorDataReceived += (_, d) =>
			{
				lock (sb)
				{
					sb.AppendLine(d.Data);
				}
			};
			return (process, sb);
		}
		
		private Process CreateProcess(string cmd, string? workingDir = null, string? asUser = null, bool useShellExecute = false)
		{
			// Double quotes are escaped because the command is placed inside -c "..."; for
			// example, echo "hi" becomes -c "echo \"hi\"".
			var escapedArgs = cmd.Replace("\"", "\\\"").Replace("\r\n", "\n");
			if (!string.IsNullOrEmpty(asUser))
			{
				// Exact, case-sensitive name match against users with a uid above 500; if no user
				// matches, an exception is thrown before any process is created.
				var user = GetUsers().FirstOrDefault(p => p.UserName == asUser);
				if (user != null)
				{
					escapedArgs = $"launchctl asuser {user.Id} sudo -u {user.UserName} /bin/bash << EOF\n{escapedArgs}\nEOF";
				}
				else
				{
					throw new InvalidOperationException($"User {asUser} was not found");
				}
				_logger.Verbose("running process {cmd} as user {@user} with command line {line}", cmd, user, escapedArgs);
			}

			var process = new Process
			{
				StartInfo = new ProcessStartInfo
				{
					FileName = "/bin/bash",
					Arguments = "-c \"" + escapedArgs + "\"",
					RedirectStandardOutput = !useShellExecute,
					RedirectStandardError = !useShellExecute,
					UseShellExecute = useShellExecute,
					CreateNoWindow = true,
					WorkingDirectory = workingDir
				}
			};
			_logger.Debug("Created sub process {escapedArgs} in workingDir {workingDir}", escapedArgs, workingDir);
			return process;
		}

		private UserInfo[] GetUsers()
		{
			try
			{
				return CreateProcessAndGetOutput("dscl . -list /Users UniqueID")
					.Split('\n').Select(str =>
					{
						// Splits on spaces and drops empty pieces, so only lines with exactly a
						// name and a number are kept; for example, "someuser   501" gives
						// (someuser, 501).
						var split = str.Split(' ').Where(p => !string.IsNullOrEmpty(p.Trim())).ToArray();

						if (split.Length != 2)
						{
							return null;
						}

						var userName = split[0];
						// A uid that does not parse becomes 0, and the Id > 500 filter then drops
						// it along with every uid up to 500.
						int.TryParse(split[1], out var uid);

						return new UserInfo(userName, uid);
					}).Where(p => p != null && p.Id > 500)
					.ToArray();
			}
			catch (Exception ex)
			{
				// Any failure yields an empty list, so a later asUser lookup ends in the not-found
				// exception.
				_logger.Information(ex, "Failed to get users list");
				return Array.Empty<UserInfo>();
			}
		}

		private string CreateProcessAndGetOutput(string cmd, string? workingDir = null, string? asUser = null,
			bool useShellExecute = false)
		{
			// Blocks the calling thread until the command finishes.
			return CreateProcessAndGetOutputAsync(cmd, workingDir, asUser, useShellExecute).Result;
		}
	}

	public class UserInfo
	{
		public string UserName { get; set; }

		public int Id { get; set; }

		public UserInfo(string userName, int id)
		{
			UserName = userName;
			Id = id;
		}
	}
}
