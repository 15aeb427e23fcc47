using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(welretec.Tests.Orders.HeadlessApp))]

namespace welretec.Tests.Orders;

/// <summary>
/// The application [AvaloniaFact] tests run in: headless, with the program's theme (Fluent) and its brushes
/// (/Styles/Resources.axaml, as App.axaml merges them), so the windows' StaticResources resolve.
/// </summary>
public sealed class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://obnelor-pos-windows7-embedded/"))
        {
            Source = new Uri("/Styles/Resources.axaml", UriKind.Relative),
        });
    }
}
