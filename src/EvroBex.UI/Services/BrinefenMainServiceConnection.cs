/*
 * Gives the shared base connection logic a per-user identifier, and passes it the other injected
 * services unchanged.
 */
namespace EvroBex.UI.Services;

public class BrinefenMainServiceConnection : BrinefenMainServiceConnectionBase
{
	/// <summary>
	/// The first base argument is "svc." followed by the user id of the account running the current
	/// process. For example, a user id of 501 yields "svc.501", so each user gets a distinct value.
	/// processTools is used only to build this string and is not passed on to the base.
	/// </summary>
	public BrinefenMainServiceConnection(Serilog.ILogger logger, Contracts.Desktop.IEnvironment environment, EvroBex.Core.Tools.IProcessTools processTools, IScreenshotService screenshotService, IPopupUiNotificationService popupUiNotificationService,
		IChatNotificationService chatNotificationService, Views.EnsurePermissionsAllowedViewModel.Factory ensurePermissionsAllowedViewModelFactory, Views.ConnectionIssueOccuredViewModel connectionIssueOccuredViewModel,
		ViewModels.ChatViewModel chatViewModel, Core.ApplicationState applicationState, EvroBex.Core.Services.IMacosPermissionsService.Factory macosPermissionsServiceFactory,
		Brinefen.Agent.IPC.NamedPipe.INamedPipeClient<Contracts.Desktop.Messages.DesktopMessageTypes>.Factory namedPipeClientFactory) : base(
		$"svc.{processTools.GetUserId(processTools.GetCurrentProcessUser())}",
		logger, environment, screenshotService, popupUiNotificationService, chatNotificationService, ensurePermissionsAllowedViewModelFactory,
		connectionIssueOccuredViewModel, chatViewModel, applicationState, macosPermissionsServiceFactory, namedPipeClientFactory)
	{
	}
}
