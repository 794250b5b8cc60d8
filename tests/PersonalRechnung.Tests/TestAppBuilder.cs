using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PersonalRechnung.Tests.TestAppBuilder))]

namespace PersonalRechnung.Tests;

/// <summary>Headless-Tests laufen mit der App des Programms (App.axaml: Themes, Konverter, ViewLocator).</summary>
public static class TestAppBuilder
{
    /// <summary>
    /// Headless platform, so windows can be shown without a display. The assembly attribute makes
    /// AvaloniaFact tests use this builder.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
