using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(welretec.Tests.Orders.HeadlessApp))]

namespace welretec.Tests.Orders;

/// <summary>
/// The application [AvaloniaFact] tests run in: the program's own App (App.axaml: Fluent theme, /Styles/Resources.axaml,
/// /Styles/AppStyles.axaml and the ViewLocator), headless. App.OnFrameworkInitializationCompleted only builds the
/// main window under a classic desktop lifetime, which the headless platform does not have.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
