using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using EvroBex.UI.Branding;
using EvroBex.UI.Core;
using EvroBex.UI.Services;
using EvroBex.UI.Views;

namespace EvroBex.UI;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();

        if (!AvaloniaXamlPreviewCrutch.ShouldRunEnvironmentEffectServices() || ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime)
        {
            return;
        }

        Start(BrinefenContainer.Build());
    }

    /// <summary>
    ///     Creates the UI's parts in their order and sets them going; the main window stays hidden until the state shows it
    /// </summary>
    public static void Start(BrinefenContainer container)
    {
        var applicationState = container.Resolve<ApplicationState>();
        container.Resolve<BrandingContext>().Initialize(applicationState);
        container.Resolve<MainWindow>();
        container.Resolve<ChatNotificationView>();
        container.Resolve<ChatService>();
        container.Resolve<BrinefenMainServiceConnection>().Start();
        container.Resolve<ISystemStateService>().Initialize();
        container.Resolve<MacosTrayService>().Start();
    }
}
