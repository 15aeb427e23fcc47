using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Auth;
using welretec.ViewModels;
using welretec.ViewModels.Common;
using welretec.ViewModels.Home;
using welretec.ViewModels.Login;
using welretec.Views;
using welretec.Views.Common;
using welretec.Views.Login;
using welretec.Views.Notification;

namespace welretec.Tests.Shell;

/// <summary>
/// The session as the program runs it: MainWindowViewModel in its MainWindow (headless, the program's App styles and
/// ViewLocator), signing in through the login screen with the stand-in browser, switching stores, restoring and logging
/// out. MainWindowViewModel keeps its session in the default data folder (~/.local/share/ObnelorPos/data), so each
/// test starts with the session keys removed and puts back what the folder held when it ends.
/// </summary>
[Collection("server")]
public sealed class SessionTests : IDisposable
{
    private const long Cafe = 70001, Bakery = 70002;
    private const string CafeName = "웰레텍 카페 강남점", BakeryName = "웰레텍 베이커리 판교점";
    private static readonly string[] SessionKeys = ["account_info", "oidc_tokens", "voluntary_logout"];
    private static readonly HttpClient Http = new();

    private readonly StubServerFixture _server;
    private readonly LocalStorageService _storage = new(); // the folder MainWindowViewModel uses
    private readonly string _folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnelorPos", "data");
    private readonly Dictionary<string, byte[]?> _userData = new();

    public SessionTests(StubServerFixture server)
    {
        _server = server;
        foreach (var key in SessionKeys)
        {
            var path = PathOf(key);
            _userData[key] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            _storage.Remove(key);
        }
    }

    public void Dispose()
    {
        foreach (var (key, bytes) in _userData)
        {
            if (bytes == null) _storage.Remove(key);
            else File.WriteAllBytes(PathOf(key), bytes);
        }
    }

    [AvaloniaFact]
    public async Task Sign_in_switch_stores_log_out_and_restore_from_the_main_window()
    {
        var sockets = (await OpenSocketsAsync()).Length;
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        // The window's own bindings, its store list's items and the login and unsupported-store screens.
        using var bindingErrors = new BindingErrorLog(dc => dc == vm || dc is BizAccountDisplayItem
            || dc is LoginViewModel or UnsupportedStoreViewModel && dc == vm.Navigation.CurrentPage);
        window.Show();
        MainWindowViewModel? restored = null;
        try
        {
            // No saved session: start-up ends on the login screen, drawn by LoginView in the content host.
            await Until(() => !vm.IsInitializing, "start-up to finish");
            var login = Assert.IsType<LoginViewModel>(vm.Navigation.CurrentPage);
            Assert.False(login.RequiresLoginPrompt);
            Assert.Single(window.GetVisualDescendants().OfType<LoginView>());
            Assert.False(HeaderButton(window, vm).IsEffectivelyVisible);
            Assert.True(bindingErrors.Entries.IsEmpty, string.Join("\n", bindingErrors.Entries));

            // Signing in through the login button: the session is saved and the preferred store's home shown.
            Click(window, "당근으로 시작하기");
            await Until(() => vm.Navigation.CurrentPage is HomeViewModel, "the home screen after signing in");
            Assert.Equal(Cafe, (await _storage.LoadAsync<AccountInfo>("account_info"))!.CurrentBaId);
            Assert.NotEmpty((await _storage.LoadAsync<TokenResponse>("oidc_tokens"))!.RefreshToken);
            Assert.DoesNotContain("prompt=login", (await OpenedAsync()).Last(u => u.Contains("/authorize")));
            Assert.Equal(CafeName, HeaderName(window, vm));
            await Until(async () => (await OpenSocketsAsync()).Length > sockets, "the store's socket");

            // Switching from the header's store list: the FRANCHISE store is blocked, its choice saved; back to home.
            Click(HeaderButton(window, vm), window);
            Click(window, BakeryName);
            await Until(() => vm.Navigation.CurrentPage is UnsupportedStoreViewModel, "the unsupported-store screen");
            Assert.Equal(BakeryName + "은", ((UnsupportedStoreViewModel)vm.Navigation.CurrentPage!).StoreLine);
            Assert.Single(window.GetVisualDescendants().OfType<UnsupportedStoreView>());
            Assert.Equal((BakeryName, Bakery), (HeaderName(window, vm), (await _storage.LoadAsync<AccountInfo>("account_info"))!.CurrentBaId));
            await Until(async () => (await OpenSocketsAsync()).Length <= sockets, "no socket for the unsupported store");
            Click(HeaderButton(window, vm), window);
            Click(window, CafeName);
            await Until(() => vm.Navigation.CurrentPage is HomeViewModel, "home after switching back");
            Assert.Equal(Cafe, (await _storage.LoadAsync<AccountInfo>("account_info"))!.CurrentBaId);

            // Logging out from the store list: session removed, socket closed, the marker saved, the login screen asks
            // for another account.
            Click(HeaderButton(window, vm), window);
            Click(window, "로그아웃");
            await Until(() => vm.Navigation.CurrentPage is LoginViewModel, "the login screen after logging out");
            Assert.False(_storage.HasStoredData("account_info") || _storage.HasStoredData("oidc_tokens"));
            Assert.True(await _storage.LoadAsync<bool?>("voluntary_logout"));
            Assert.True(((LoginViewModel)vm.Navigation.CurrentPage!).RequiresLoginPrompt);
            Assert.False(vm.IsLoggedIn);
            await Until(async () => (await OpenSocketsAsync()).Length <= sockets, "the socket to close");

            // The next sign-in forces the login page (prompt=login); its success clears the marker.
            Click(window, "다른 계정으로 로그인");
            await Until(() => vm.Navigation.CurrentPage is HomeViewModel, "home after signing in again");
            Assert.Contains("prompt=login", (await OpenedAsync()).Last(u => u.Contains("/authorize")));
            Assert.False(_storage.HasStoredData("voluntary_logout"));

            // A restart with that session saved opens the store's home without the browser.
            var opened = (await OpenedAsync()).Length;
            restored = new MainWindowViewModel();
            await Until(() => !restored.IsInitializing, "the restore");
            Assert.IsType<HomeViewModel>(restored.Navigation.CurrentPage);
            Assert.Equal((true, CafeName), (restored.IsLoggedIn, restored.CurrentAccountName));
            Assert.Equal(opened, (await OpenedAsync()).Length);
            Assert.True(bindingErrors.Entries.IsEmpty, string.Join("\n", bindingErrors.Entries));
        }
        finally
        {
            // Both view models run sockets, polling and notifications while signed in; logging out stops them.
            if (restored is { IsLoggedIn: true }) await restored.LogoutCommand.ExecuteAsync(null);
            if (vm.IsLoggedIn) await vm.LogoutCommand.ExecuteAsync(null);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task A_logout_marker_blocks_the_restore_of_a_session_left_on_disk_and_deletes_it()
    {
        // The files a logout failed to delete, with the marker it saved first.
        await _storage.SaveAsync("account_info", new AccountInfo { BusinessUserToken = "left-behind", CurrentBaId = Cafe });
        await _storage.SaveAsync("oidc_tokens", new TokenResponse { RefreshToken = "left-behind" });
        await _storage.SaveAsync("voluntary_logout", true);

        var vm = await StartAsync();

        Assert.True(Assert.IsType<LoginViewModel>(vm.Navigation.CurrentPage).RequiresLoginPrompt);
        Assert.False(vm.IsLoggedIn);
        Assert.False(_storage.HasStoredData("account_info") || _storage.HasStoredData("oidc_tokens"));
    }

    [AvaloniaFact]
    public async Task A_saved_session_the_server_refuses_falls_back_to_the_login_screen()
    {
        // Neither the business token nor the refresh token is known to the stand-in: restore, then refresh, fail.
        await _storage.SaveAsync("account_info", new AccountInfo { BusinessUserToken = "expired", CurrentBaId = Cafe });
        await _storage.SaveAsync("oidc_tokens", new TokenResponse { RefreshToken = "revoked" });

        var vm = await StartAsync();

        Assert.False(Assert.IsType<LoginViewModel>(vm.Navigation.CurrentPage).RequiresLoginPrompt);
        Assert.False(vm.IsLoggedIn);
    }

    [AvaloniaFact]
    public async Task A_failed_account_recovery_stops_the_stores_order_popups()
    {
        var vm = await SignInAsync();
        // The stand-in forgets the session (business token signed out, refresh token revoked); a REST 401 recovers.
        var account = vm.CurrentAccountInfo!;
        await new BizPlatformAuthService().SignOutAsync(account.BusinessUserToken);
        await new OidcAuthService().RevokeTokenAsync((await _storage.LoadAsync<TokenResponse>("oidc_tokens"))!.RefreshToken);
        ApiClient.ResetUnauthorizedThrottleForTest();
        await Assert.ThrowsAsync<ApiException>(() => new OrderApiService(new ApiClient(account)).GetOrderCountAsync());
        await Until(() => vm.Navigation.CurrentPage is LoginViewModel, "the login screen after the failed recovery");

        // A new order as the polling fallback raises it opens no popup behind the login screen.
        var popups = new List<NotificationWindow>();
        using var watch = StyledElement.DataContextProperty.Changed.AddClassHandler<NotificationWindow>((w, _) => popups.Add(w));
        vm.EventService.RaiseSyntheticNewOrder(new SocketEvent { Data = JsonDocument.Parse("{\"order\":{\"id\":\"o-1\"}}").RootElement });
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(popups);
    }

    [AvaloniaFact]
    public async Task A_store_switch_whose_save_fails_still_brings_up_the_stores_socket()
    {
        var vm = await SignInAsync();
        var tmp = PathOf("account_info") + ".tmp"; // a folder in the save's way
        try
        {
            await vm.SwitchAccountCommand.ExecuteAsync(vm.AccountItems.Single(a => a.Id == Bakery));
            Directory.CreateDirectory(tmp);
            await vm.SwitchAccountCommand.ExecuteAsync(vm.AccountItems.Single(a => a.Id == Cafe));
            Assert.Equal((CafeName, typeof(HomeViewModel)), (vm.CurrentAccountName, vm.Navigation.CurrentPage!.GetType()));
            await Until(() => vm.EventService.IsConnected, "the store's socket");
        }
        finally
        {
            if (Directory.Exists(tmp)) Directory.Delete(tmp);
            await vm.LogoutCommand.ExecuteAsync(null);
        }
    }

    /// <summary>Starts with no saved session and signs in with the login screen's button.</summary>
    private static async Task<MainWindowViewModel> SignInAsync()
    {
        var vm = await StartAsync();
        Assert.IsType<LoginViewModel>(vm.Navigation.CurrentPage).LoginCommand.Execute(null);
        await Until(() => vm.Navigation.CurrentPage is HomeViewModel, "the home screen after signing in");
        return vm;
    }

    private static async Task<MainWindowViewModel> StartAsync()
    {
        var vm = new MainWindowViewModel();
        await Until(() => !vm.IsInitializing, "start-up to finish");
        return vm;
    }

    private string PathOf(string key) => Path.Combine(_folder, key + ".json");

    private async Task<string[]> OpenedAsync() =>
        (await Http.GetFromJsonAsync<string[]>(_server.Url + "/stub/opened"))!;

    /// <summary>The stores of the stand-in's open (authorized) order sockets.</summary>
    private async Task<long[]> OpenSocketsAsync()
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(_server.Url + "/stub/socket"));
        return doc.RootElement.GetProperty("open").EnumerateArray().Select(e => e.GetInt64()).ToArray();
    }

    private static Task Until(Func<bool> condition, string what) => Until(() => Task.FromResult(condition()), what);

    /// <summary>Runs the UI thread's jobs until the condition holds, for at most 15 s.</summary>
    private static async Task Until(Func<Task<bool>> condition, string what)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (await condition()) return;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("timed out waiting for " + what);
            await Task.Delay(20);
        }
    }

    /// <summary>The header's store button (the store list's backdrop shares its command but is not in the header).</summary>
    private static Button HeaderButton(Window window, MainWindowViewModel vm) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.Command == vm.ToggleAccountDropdownCommand);

    private static string? HeaderName(Window window, MainWindowViewModel vm) =>
        ((HeaderButton(window, vm).Content as TextBlock)?.Inlines?.FirstOrDefault() as Run)?.Text;

    /// <summary>Presses the visible button showing the text, with the mouse.</summary>
    private static void Click(Window window, string text)
    {
        Dispatcher.UIThread.RunJobs();
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible
            && (b.Content as string == text || b.GetVisualDescendants().OfType<TextBlock>()
                .Any(t => t.IsEffectivelyVisible && t.Text == text)));
        Click(button, window);
    }

    private static void Click(Button button, Window window)
    {
        Dispatcher.UIThread.RunJobs();
        Assert.True(button.IsEffectivelyVisible && button.IsEffectivelyEnabled);
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
