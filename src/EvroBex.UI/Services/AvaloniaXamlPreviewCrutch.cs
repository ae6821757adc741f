/*
 * Static holder for command-line arguments and an always-true flag.
 */
namespace EvroBex.UI.Services;

public static class AvaloniaXamlPreviewCrutch
{
    public static string[]? CommandLineArgs { get; set; }
    public static bool ShouldRunEnvironmentEffectServices() => true;
}
