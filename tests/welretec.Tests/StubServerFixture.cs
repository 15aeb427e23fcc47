using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace welretec.Tests;

/// <summary>
/// Starts the stand-in server in-process on a free 127.0.0.1 port, points the program at it
/// (POS_SERVER_URL) and puts the stand-in browser (stubs/bin/xdg-open) first on PATH.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = "";

    /// <summary>The stand-in network printer's port on 127.0.0.1 (its jobs: GET {Url}/stub/printed).</summary>
    public int PrinterPort { get; private set; }

    public static string StubsDir { get; } = FindStubsDir();

    public async Task InitializeAsync()
    {
        _app = StubServer.StubApp.Create(["--urls", "http://127.0.0.1:0", "--printer-port", "0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
        PrinterPort = _app.Services.GetRequiredService<StubServer.RawPrinter>().Port;
        Environment.SetEnvironmentVariable("POS_SERVER_URL", Url);
        UseBrowser(Path.Combine(StubsDir, "bin"));
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }

    /// <summary>Makes the folder's xdg-open the browser the program opens URLs with.</summary>
    public static void UseBrowser(string folder)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
    }

    private static string FindStubsDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs");
            if (File.Exists(Path.Combine(candidate, "bin", "xdg-open"))) return candidate;
        }
        throw new DirectoryNotFoundException("stubs/bin/xdg-open not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>Tests that talk to the stand-in server share it and run one at a time (they set environment variables).</summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<StubServerFixture>
{
}
