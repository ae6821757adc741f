using System.ComponentModel;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using EvroBex.Contracts.Models;
using EvroBex.Core.Tools;
using EvroBex.UI.Core;

namespace EvroBex.UI.Branding;

/// <summary>
///     The shop's name and images from the instance summary; the logo goes to the application resource BrandingLogo
/// </summary>
public class BrandingContext : IBrandingContext
{
    public const string DefaultName = "BrinefenMSP";

    public static readonly BrandingContext Default = new();

    private ApplicationState applicationState;
    private bool isBrandingEnabled = true;

    public event EventHandler BrandingChanged;

    public string Name => Shop?.Name ?? DefaultName;

    public bool IsBrandingEnabled
    {
        get => isBrandingEnabled;
        set
        {
            isBrandingEnabled = value;
            Update();
        }
    }

    private Shop Shop => IsBrandingEnabled ? applicationState?.BrinefenConfiguration?.InstanceSummary?.Shop : null;

    public void Initialize(ApplicationState state)
    {
        applicationState = state;
        applicationState.PropertyChanged += OnApplicationStateChanged;
    }

    private void OnApplicationStateChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ApplicationState.BrinefenConfiguration))
        {
            Update();
        }
    }

    private void Update()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var logo = Shop?.BrandingLogo?.NormalizePath();
            if (Application.Current != null && File.Exists(logo))
            {
                Application.Current.Resources["BrandingLogo"] = new Bitmap(logo);
            }
            else
            {
                Application.Current?.Resources.Remove("BrandingLogo");
            }

            BrandingChanged?.Invoke(this, EventArgs.Empty);
        });
    }
}
