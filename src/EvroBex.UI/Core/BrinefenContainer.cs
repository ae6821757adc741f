using Autofac;
using Brinefen.Agent.IPC.NamedPipe;
using Serilog;
using EvroBex.Contracts.Desktop;
using EvroBex.Core.IPC;
using EvroBex.Core.Services;
using EvroBex.Core.Tools;
using EvroBex.UI.Branding;
using EvroBex.UI.Localization;
using EvroBex.UI.Services;
using EvroBex.UI.Services.Permissions;
using EvroBex.UI.ViewModels;
using EvroBex.UI.Views;

namespace EvroBex.UI.Core;

/// <summary>
///     The UI's Autofac container
/// </summary>
public class BrinefenContainer
{
    private readonly ILifetimeScope scope;

    public BrinefenContainer(ILifetimeScope scope)
    {
        this.scope = scope;
    }

    public T Resolve<T>() => scope.Resolve<T>();

    /// <param name="overrides">registrations made after the UI's own (the tests hand their environment and pipe folder here)</param>
    public static BrinefenContainer Build(Action<ContainerBuilder> overrides = null)
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(Log.Logger).As<ILogger>();
        builder.RegisterType<MacOsEnvironment>().As<IEnvironment>().SingleInstance();
        builder.RegisterInstance(MacosNativeLib.Default).As<IMacosNativeLib>();
        builder.RegisterInstance(FileSystemTools.Default).As<IFileSystemTools>();
        builder.RegisterType<MacOsProcessTools>().As<IProcessTools>().SingleInstance();
        builder.RegisterIpc();

        builder.RegisterType<BrinefenContainer>().SingleInstance();
        builder.RegisterType<ApplicationState>().SingleInstance();
        builder.RegisterInstance(LocalizationContext.Default).As<ILocalizationContext>();
        builder.RegisterInstance(BrandingContext.Default).As<IBrandingContext>().AsSelf();
        builder.RegisterType<ScreenshotService>().As<IScreenshotService>().SingleInstance();
        builder.RegisterType<MacosPermissionsService>().As<IMacosPermissionsService>();
        builder.RegisterType<PopupUiNotificationService>().As<IPopupUiNotificationService>().SingleInstance();
        builder.RegisterType<ChatNotificationService>().As<IChatNotificationService>().SingleInstance();
        builder.RegisterType<BrinefenMainServiceConnection>().SingleInstance();
        builder.RegisterType<SystemStateService>().As<ISystemStateService>().SingleInstance();
        builder.RegisterType<TicketService>().As<ITicketService>().SingleInstance();
        builder.RegisterType<ChatService>().SingleInstance();
        builder.RegisterType<MacosTrayService>().SingleInstance();

        builder.RegisterType<EnsurePermissionsAllowedViewModel>();
        builder.RegisterType<ConnectionIssueOccuredViewModel>().SingleInstance();
        builder.RegisterType<ChatNotificationViewModel>().SingleInstance();
        builder.RegisterType<ChatViewModel>().SingleInstance();
        builder.RegisterType<DashboardViewModel>().SingleInstance();
        builder.RegisterType<RegistrationViewModel>().SingleInstance();
        builder.RegisterType<CreateNewTicketViewModel>();
        builder.RegisterType<MainWindowViewModel>().SingleInstance();
        builder.RegisterType<MainWindow>().SingleInstance();
        builder.RegisterType<ChatNotificationView>().SingleInstance();

        overrides?.Invoke(builder);
        return builder.Build().Resolve<BrinefenContainer>();
    }
}
