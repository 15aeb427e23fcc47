/*
 * Tests the printer and alert settings screen. Each test builds a SettingsViewModel over fresh
 * settings, fake printers and a recording store API, runs its commands, and checks the screen's
 * state. Saved results are checked against a second AppSettingsService read from the same folder,
 * so only what actually reached storage counts. Wizard runs and the network scan are simulated by
 * the callback passed to Screen, which returns the wizard's result or null.
 */
using System.ComponentModel;
using System.Text;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;
using welretec.Services.Printer;
using welretec.ViewModels.Settings;

namespace welretec.Tests.Settings;

/// <summary>
/// The settings screen over AppSettingsService on a temp folder; saved values are checked by
/// reloading a new AppSettingsService from the same folder.
/// </summary>
[Collection("server")]
public class SettingsViewModelTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own empty temp
    /// folder and no saved settings carry over between tests.
    /// </summary>
    private readonly LocalStorageService _storage = new(Directory.CreateTempSubdirectory("pos-settings").FullName);
    private readonly AppSettingsService _settings;
    private readonly FakePrinters _printers = new();
    private readonly FakeStoreApi _storeApi = new();

    /// <summary>
    /// Registers the code-page encodings once for the type, so code under test can get a code-page
    /// Encoding by name or number on .NET.
    /// </summary>
    static SettingsViewModelTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public SettingsViewModelTests() => _settings = new AppSettingsService(_storage);

    /// <summary>
    /// The default wizard callback returns null, which the screen treats as a wizard closed without
    /// finishing. Each call shares _settings, so a test must change slots before building the
    /// screen if the screen should see them.
    /// </summary>
    private SettingsViewModel Screen(Func<PrinterWizardViewModel, Task<PrinterWizardResult?>>? wizard = null, INetworkPrinterScanner? scanner = null)
        => new(new NavigationService(), new AccountInfo(), _settings, _printers.Service(_settings), "printer",
            _storeApi, wizard ?? (_ => Task.FromResult<PrinterWizardResult?>(null)), null, scanner);

    /// <summary>
    /// Loads a second service from disk, so a value changed only in memory on _settings can't pass
    /// for a saved one.
    /// </summary>
    private async Task<AppSettingsService> Reloaded()
    {
        var reloaded = new AppSettingsService(_storage);
        await reloaded.LoadAsync();
        return reloaded;
    }

    [Fact]
    public async Task Finished_wizard_is_written_into_its_slot_and_saved()
    {
        // Set before opening so the wizard is seeded from the slot; the assertion on
        // opened.PaperWidthMm checks that seeding.
        _settings.PrinterSettings[1].PaperWidthMm = 58;
        PrinterWizardViewModel? opened = null;
        var screen = Screen(wizard =>
        {
            opened = wizard;
            return Task.FromResult<PrinterWizardResult?>(new PrinterWizardResult
            {
                PortName = "192.0.2.70", BaudRate = 9600, OrderFormCount = 2, ReceiptEnabled = false,
                IngredientEnabled = true, PaperWidthMm = 58, UserConfirmedPrinting = true,
            });
        });

        // Printers[1] is the second slot, which is why the title holds the one-based number 2 and
        // the result lands in PrinterSettings[1].
        await screen.OpenPrinterWizardCommand.ExecuteAsync(screen.Printers[1]);

        Assert.Equal("2번 프린터 설정", opened!.Title);
        Assert.Equal(58, opened.PaperWidthMm);
        PrinterSettings slot = (await Reloaded()).PrinterSettings[1];
        Assert.Equal(("network", "192.0.2.70", true, true), (slot.Type, slot.Name, slot.Active, slot.UserConfirmedPrinting));
        Assert.Equal((true, 2, false, true, 58), (slot.ActiveOrderFormPrint, slot.CountOrderFormPrint,
            slot.ActiveReceiptPrint, slot.ActiveIngredientPrint, slot.PaperWidthMm));
        // The screen's own row must also refresh, not just the stored slot.
        Assert.Equal(("192.0.2.70", true), (screen.Printers[1].Name, screen.Printers[1].Active));
    }

    [Fact]
    public async Task Wizard_closed_without_finishing_changes_and_saves_nothing()
    {
        var screen = Screen();

        await screen.OpenPrinterWizardCommand.ExecuteAsync(screen.Printers[0]);

        // No data under "printer_settings" proves that a cancelled wizard triggers no save at all.
        Assert.False(_storage.HasStoredData("printer_settings"));
        Assert.False(screen.Printers[0].IsConfigured);
    }

    [Fact]
    public async Task Wizard_dims_the_printers_other_slots_already_use()
    {
        _settings.PrinterSettings[0].Name = "192.0.2.50";
        List<DetectedDevice> found = [];
        var screen = Screen(async wizard =>
        {
            // The wait is taken before the command starts the scan, so a scan that ends during
            // Execute still completes the task.
            Task scanned = Wait.NetworkScanEnd(wizard);
            wizard.NextFromConnectionCheckCommand.Execute(null);
            await scanned;
            found = wizard.Devices.Where(d => d.IsNetwork).ToList();
            return null;
        }, new FakeScanner(new DiscoveredNetworkPrinter("192.0.2.50", 9100), new DiscoveredNetworkPrinter("192.0.2.51", 9100)));

        await screen.OpenPrinterWizardCommand.ExecuteAsync(screen.Printers[2]);

        Assert.Equal(["1번 프린터에서 사용 중", null], found.Select(d => d.IsOccupied ? d.OccupiedLabel : null));
    }

    [Fact]
    public async Task Switching_a_slot_off_is_saved()
    {
        _settings.PrinterSettings[0].Name = "192.0.2.50";
        _settings.PrinterSettings[0].Active = true;
        var screen = Screen();

        await screen.ToggleActiveCommand.ExecuteAsync(screen.Printers[0]);

        Assert.False(screen.Printers[0].Active);
        Assert.False((await Reloaded()).PrinterSettings[0].Active);
    }

    [Fact]
    public async Task Test_print_sends_to_the_slot_and_a_busy_port_gets_its_own_toast()
    {
        // The whole slot object is replaced, so only the serial port name, baud rate and Active
        // are set and every other field keeps its default.
        _settings.PrinterSettings[0] = new PrinterSettings { Type = "serialport", Name = "/dev/ttyPOS-test", BaudRate = 19200, Active = true };
        var screen = Screen();

        await screen.TestPrintCommand.ExecuteAsync(screen.Printers[0]);
        var (slot, writes) = Assert.Single(_printers.Opened);
        Assert.Equal(("/dev/ttyPOS-test", 19200), (slot.Name, slot.BaudRate));
        Assert.NotEmpty(writes);
        Assert.Equal(("프린터 1: 테스트 출력을 보냈어요.", false), (screen.StatusMessage, screen.StatusIsError));

        // From here on every open throws. The second test print must show the busy-port toast for
        // slot index 0 and flag it as an error.
        _printers.FailOpen = _ => new Win32Exception(5);
        await screen.TestPrintCommand.ExecuteAsync(screen.Printers[0]);
        Assert.Equal((SerialPortBusyGuide.ToastMessage(0, "/dev/ttyPOS-test"), true), (screen.StatusMessage, screen.StatusIsError));
    }

    [Fact]
    public async Task Auto_accept_turns_on_only_once_a_confirmed_printer_opens()
    {
        var screen = Screen();
        screen.SelectTabCommand.Execute("alert");

        // No slot has a confirmed printer yet, so turning on auto-accept is refused. The API is
        // never called and an error status is shown.
        await screen.ToggleAutoAcceptCommand.ExecuteAsync(null);
        Assert.False(screen.AutoAcceptOrdersEnabled);
        Assert.Empty(_storeApi.AutoAcceptCalls);
        Assert.True(screen.StatusIsError);

        // An active network slot with UserConfirmedPrinting lets the second toggle through. The
        // API then records exactly one call, with true.
        _settings.PrinterSettings[0] = new PrinterSettings { Type = "network", Name = "192.0.2.50", Active = true, UserConfirmedPrinting = true };
        await screen.ToggleAutoAcceptCommand.ExecuteAsync(null);
        Assert.True(screen.AutoAcceptOrdersEnabled);
        Assert.True(_settings.AutoAcceptOrdersEnabled);
        Assert.Equal([true], _storeApi.AutoAcceptCalls);
    }

    [Fact]
    public async Task Alert_tab_choices_are_saved()
    {
        var screen = Screen();

        await screen.SetAudioVolumeCommand.ExecuteAsync("high");
        // Each toggle is run once, and both values come back false after reloading, so both start
        // out true.
        await screen.ToggleUseServerSuggestedPrepTimeCommand.ExecuteAsync(null);
        await screen.ToggleShowPipCommand.ExecuteAsync(null);

        Assert.True(screen.IsVolumeHigh);
        AppSettingsService reloaded = await Reloaded();
        Assert.Equal(("high", false, false), (reloaded.AudioVolume, reloaded.UseServerSuggestedPrepTime, reloaded.ShowPip));
    }

    /// <summary>Records SetAutoAcceptOrdersAsync; the screen calls nothing else.</summary>
    private sealed class FakeStoreApi : IStoreApiService
    {
        /// <summary>
        /// Keeps every value passed, in call order, so tests can check both how many calls were
        /// made and what each call sent.
        /// </summary>
        public List<bool> AutoAcceptCalls { get; } = new();
        public Task SetAutoAcceptOrdersAsync(bool autoAccept) { AutoAcceptCalls.Add(autoAccept); return Task.CompletedTask; }
        /// <summary>
        /// Every member other than SetAutoAcceptOrdersAsync throws, so any call the screen makes to
        /// them fails the test.
        /// </summary>
        public Task<bool> GetAutoAcceptOrdersAsync() => throw new NotSupportedException();
        public Task<StoreOperationInfo> GetOperationInfoAsync() => throw new NotSupportedException();
        public Task<bool> ResumeOrderReceptionAsync() => throw new NotSupportedException();
        public Task ToggleManualClosureAsync(bool closed) => throw new NotSupportedException();
        public Task<StoreDiscount?> GetStoreDiscountAsync() => throw new NotSupportedException();
        public Task<StoreDiscount> CreateStoreDiscountAsync(StoreDiscountRequest request) => throw new NotSupportedException();
        public Task<StoreDiscount> UpdateStoreDiscountAsync(string discountId, StoreDiscountRequest request) => throw new NotSupportedException();
        public Task DeleteStoreDiscountAsync(string discountId) => throw new NotSupportedException();
        public Task<DiscountSupportPreview> GetDiscountSupportPreviewAsync(DiscountMethod method, double value, long minimumOrderAmount) => throw new NotSupportedException();
        public Task<StoreDiscountPerformance> GetStoreDiscountPerformanceAsync() => throw new NotSupportedException();
        public Task<BrandPromotionParticipation> GetBrandPromotionParticipationAsync() => throw new NotSupportedException();
        public Task<string?> GetDiscountRewardRegistrationStatusAsync() => throw new NotSupportedException();
        public Task UpdateDiscountRewardRegistrationStatusAsync(string status) => throw new NotSupportedException();
    }
}
