// Builds the stand-in server: loopback-only URLs, quiet logging, seed state, and every area's routes.
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Text.Unicode;

namespace StubServer;

public static class StubApp
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>Builds the app with routes mapped and state loaded. Options: --urls (host forced to
    /// 127.0.0.1, default http://127.0.0.1:5080), --seed (path; default seed.json next to the dll),
    /// --printer-port (the stand-in network printer's port on 127.0.0.1, default 9100; 0 = a free one),
    /// --updates-dir (a folder whose files are served as the update feed; none when not given).</summary>
    public static WebApplication Create(string[] args)
    {
        var baseDir = Path.GetDirectoryName(typeof(StubApp).Assembly.Location) ?? AppContext.BaseDirectory;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = baseDir });
        builder.WebHost.UseUrls(LoopbackUrls(builder.Configuration["urls"]));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All));

        var state = StubState.Load(builder.Configuration["seed"] ?? Path.Combine(baseDir, "seed.json"));
        builder.Services.AddSingleton(state);
        var printer = new RawPrinter(builder.Configuration.GetValue("printer-port", RawPrinter.DefaultPort));
        builder.Services.AddSingleton(printer);
        builder.Services.AddHostedService(_ => printer);

        var app = builder.Build();
        SignIn.Map(app, state);
        BusinessPlatform.Map(app, state);
        PosReports.Map(app, state);
        Orders.Map(app, state);
        OrderSocket.Map(app, state);
        RawPrinter.Map(app, state);
        Store.Map(app, state);
        Notices.Map(app, state);
        Menus.Map(app, state);
        Discounts.Map(app, state);
        BrowserPages.Map(app, state); // last: holds the fallback route
        return app;
    }

    /// <summary>Keeps scheme and port of each URL but always listens on 127.0.0.1 only.</summary>
    public static string[] LoopbackUrls(string? urls)
    {
        var result = (urls ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(u => Regex.Match(u, @"^(?<scheme>[a-zA-Z]+)://(\[[^\]]*\]|[^/:]*)(:(?<port>\d+))?"))
            .Where(m => m.Success)
            .Select(m => $"{m.Groups["scheme"].Value}://127.0.0.1:{(m.Groups["port"].Success ? m.Groups["port"].Value : "5080")}")
            .Distinct().ToArray();
        return result.Length > 0 ? result : [DefaultUrl];
    }
}
