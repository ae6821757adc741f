using Destructurama.Attributed;
using System;

namespace EvroBex.Contracts.Desktop.Models
{
	/// <summary>
	/// Splashtop Streamer install progress, installer paths and the current streamer password.
	/// Password carries NotLogged, so Destructurama-attributed Serilog destructuring leaves it out.
	/// Log MaskedPassword instead.
	/// </summary>
	public class SplashtopState
	{
		/// <summary>
		/// Compared with FailedInstallerAttempts. With 6, no further install is attempted after the
		/// sixth failure.
		/// </summary>
		public const int MaximumFailedInstallerAttempts = 6;
		/// <summary>
		/// Largest streamer password TTL in seconds, about 24.8 days (2147483 / 86400). Nothing in
		/// this model enforces it on PasswordTtlSeconds.
		/// </summary>
		public const int StreamerPasswordTtlMaxSeconds = 2147483;

		/// <summary>
		/// Streamer password.
		/// <para>
		/// <see cref="Password"/> is omitted in logs for safety. To see actual masked version
		/// check <seealso cref="MaskedPassword"/>
		/// </para>
		/// </summary>
		[NotLogged]
		public string Password { get; set; }

		/// <summary>
		/// Simply a <see cref="Password"/> masked duplicate.
		/// Assigned during password generation. Used to display masked version of the password, for example, in logs.
		/// </summary>
		public string MaskedPassword { get; set; }

		/// <summary>
		/// Whether the <see cref="Password"/> is sent to the server.
		/// </summary>
		public bool PasswordIsSent { get; set; }

		/// <summary>
		/// Timestamp of the last time when <see cref="Password"/> was announced to the server.
		/// </summary>
		public DateTime LastPasswordSentAt { get; set; }

		/// <summary>
		/// Timestamp of the if the last time when <see cref="Password"/> was generated.
		/// <para>
		/// Note that <see cref="LastPasswordSentAt"/> can be greater than generation date, because the password can be resended.
		/// </para>
		/// </summary>
		public DateTime? PasswordCreatedAt { get; set; }

		/// <summary>
		/// TTL (time-to-live) in seconds for the <see cref="Password"/>.
		/// This value is passed to Splashtop's SRManager service.
		/// </summary>
		public int PasswordTtlSeconds { get; set; }

		/// <summary>
		/// Number of failed attempts to install Streamer. Plugin stops trying to install Streamer if this property hits to <see cref="MaximumFailedInstallerAttempts"/>.
		/// </summary>
		public int FailedInstallerAttempts { get; set; }

		/// <summary>
		/// <see cref="DateTime"/> of the last failed attempt to install Streamer.
		/// If this property is eather null or expired, that means that instaler can be started.
		/// </summary>
		public DateTime? LastFailedInstallAttemptAt { get; set; }

		/// <summary>
		/// Whether the Streamer has been installed to this host or not.
		/// </summary>
		public bool IsInstalled { get; set; }

		public bool InstallEventPending { get; set; }

		/// <summary>
		/// Path to instaler .pkg file.
		/// </summary>
		public string InstallerFilePath { get; set; }

		/// <summary>
		/// Path to script file that runs instaler.
		/// </summary>
		public string InstallerFilePathScript { get; set; }


		/// <summary>
		/// Number of failed attempts to download installer. Used only for avoiding infinite loop.
		/// </summary>
		public int FailedDownloadAttempts { get; set; }

		/// <summary>
		/// RMM key that is passed to the streamer.
		/// </summary>
		public string RmmCode { get; set; }

		/// <summary>
		/// Whether RMM permission required or not.
		/// Passed to streamer.
		/// </summary>
		public bool RmmPermissionReq { get; set; }
	}
}
