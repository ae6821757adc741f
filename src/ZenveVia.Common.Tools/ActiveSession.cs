using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Jalmetec.Sdk;
using Microsoft.Win32.SafeHandles;
using ZenveVia.Common.Tools.Models;
using ZenveVia.Common.Tools.PlatformInvoke;

namespace ZenveVia.Common.Tools
{
	public static class ActiveSession
	{
		/// <summary>
		///     List of Windows sessions. Used kernel32/Wtsapi32.dll.
		/// </summary>
		/// <returns>List of windows session</returns>
		public static List<WindowsSession> GetSessionList()
		{
			// The console session is always listed first, even with nobody logged on; its user
			// name then falls back to the system account name.
			uint consoleSessionId = Kernel32.WTSGetActiveConsoleSessionId();
			string consoleSessionUsername = GetUsernameFromSessionId(consoleSessionId);

			var sessions = new List<WindowsSession>
			{
				new WindowsSession
				{
					Id = consoleSessionId,
					Name = "Console",
					Type = WindowsSessionType.Console,
					UserName = consoleSessionUsername
				}
			};

			IntPtr serverHandle = IntPtr.Zero;
			int ret = 0;
			int sessionCount = 0;

			try
			{
				// Reserved must be 0 and version 1. On success the buffer holds sessionCount
				// WTS_SESSION_INFO records back to back; ret is 0 on failure.
				ret = Wtsapi32.WTSEnumerateSessions(StructsAndConstants.WTS_CURRENT_SERVER_HANDLE, 0, 1,
					ref serverHandle, ref sessionCount);

				// If enumerate has returned something
				if (ret != 0)
				{
					int dataSize = Marshal.SizeOf(typeof(StructsAndConstants.WTS_SESSION_INFO));
					IntPtr session = serverHandle;

					// Loop through all sessions
					for (int i = 0; i < sessionCount; i++)
					{
						var sessionInfo = (StructsAndConstants.WTS_SESSION_INFO)Marshal.PtrToStructure
						(
							session,
							typeof(StructsAndConstants.WTS_SESSION_INFO)
						);
						// Step past the record just read to reach the next array element.
						session += dataSize;

						// If session is "connected" to the Environnement
						if (sessionInfo.State == 0 || sessionInfo.State == StructsAndConstants.WTS_CONNECTSTATE_CLASS.WTSConnected)
						{
							// The console was added above, so skipping it avoids a duplicate
							// entry.
							if (sessionInfo.SessionID != consoleSessionId && sessionInfo.SessionID != uint.MaxValue)
							{
								sessions.Add
								(
									new WindowsSession
									{
										Id = sessionInfo.SessionID,
										Name = sessionInfo.pWinStationName,
										Type = WindowsSessionType.RDP,
										UserName = GetUsernameFromSessionId(sessionInfo.SessionID)
									}
								);
							}
						}
					}
				}
			}
			finally
			{
				// Free memory
				// Note : The documentation says :
				// "To free the returned buffer, call the WTSFreeMemory function"
				Wtsapi32.WTSFreeMemory(serverHandle);
			}

			return sessions;
		}

		/// <summary>
		///     Get the user name on the session. Used kernel32/Wtsapi32.dll.
		/// </summary>
		/// <seealso cref="IsAnyUserSessionActive()"/>
		/// <param name="sessionId">Session id.</param>
		/// <returns>The user name.</returns>
		public static string GetUsernameFromSessionId(uint sessionId)
		{
			IntPtr buffer = IntPtr.Zero;
			try
			{
				// strLen is a byte count including the terminating null, so 1 means an empty name.
				// A session with no user reports the system account name instead.
				if (Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero, sessionId, StructsAndConstants.WTS_INFO_CLASS.WTSUserName,
					out buffer, out uint strLen) && strLen > 1)
				{
					return Marshal.PtrToStringAnsi(buffer);
				}
				else
				{
					return GetSystemAccountName();
				}
			}
			finally
			{
				if (buffer != IntPtr.Zero)
				{
					Wtsapi32.WTSFreeMemory(buffer);
				}
			}
		}

		/// <summary>
		///     Get the user domain on the session. Used kernel32/Wtsapi32.dll.
		/// </summary>
		/// <param name="sessionId">Session id.</param>
		/// <returns>The user domain.</returns>
		public static string GetUserDomainFromSessionId(uint sessionId)
		{
			IntPtr buffer = IntPtr.Zero;

			try
			{
				if (Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero, sessionId, StructsAndConstants.WTS_INFO_CLASS.WTSDomainName,
					out buffer, out uint strLen) && strLen > 1)
				{
					return Marshal.PtrToStringAnsi(buffer);
				}

				return null;
			}
			finally
			{
				if (buffer != IntPtr.Zero)
				{
					Wtsapi32.WTSFreeMemory(buffer);
				}
			}
		}

		/// <summary>
		///     Get the user token through the session id. Used kernel32/Wtsapi32.dll.
		/// </summary>
		/// <param name="sessionId">Session id</param>
		/// <returns>Access token</returns>
		public static SafeAccessTokenHandle GetUserTokenFromSessionId(uint sessionId)
		{
			IntPtr userToken = IntPtr.Zero;

			// On failure the caller gets InvalidHandle and must check IsInvalid; a valid handle
			// belongs to the caller to dispose.
			if (!Wtsapi32.WTSQueryUserToken(sessionId, ref userToken))
			{
				return SafeAccessTokenHandle.InvalidHandle;
			}
			else
			{
				return new SafeAccessTokenHandle(userToken);
			}
		}

		/// <summary>
		///     Check if there are any sessions active. Especially to detect remote access.
		/// </summary>
		/// <returns>True if any session belongs to a user other than the system account.</returns>
		public static bool IsAnyUserSessionActive()
		{
			string systemAccountName = GetSystemAccountName();
			// Sessions without a user report the system account name, so only sessions with a real
			// logon make this true.
			return GetSessionList().Any(x => !string.Equals(systemAccountName, x.UserName, System.StringComparison.OrdinalIgnoreCase));
		}

		public static bool IsCurrentProcessInSession(int? targetSessionId)
		{
			// A null target means the active console session.
			return Process.GetCurrentProcess().SessionId == ((uint?)targetSessionId ?? Kernel32.WTSGetActiveConsoleSessionId());
		}

		private static string GetSystemAccountName()
		{
			var securityIdentifier = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

			var ntAccount = securityIdentifier?.Translate(typeof(NTAccount));

			var text = ntAccount?.ToString();

			// Translate gives a DOMAIN\name form, so only the part after the last backslash is
			// returned.
			var ntAccountParts = text?.Split('\\');

			return ntAccountParts?.LastOrDefault();
		}
	}
}
