/*
 * Drives the printer setup wizard's view model through its commands as the UI would. The scanner
 * returns a fixed list, and the printer transports only record writes or throw on open. Work the
 * wizard starts in the background is awaited through the Wait helpers, which watch property
 * changes or poll state. xUnit makes a new instance for each test, so each test gets its own
 * settings store in a new temporary directory.
 */
using System.Text;
using welretec.Services;
using welretec.Services.Printer;
using welretec.ViewModels.Settings;

namespace welretec.Tests.Settings;

/// <summary>
/// The printer wizard's steps driven through its commands, with a fake network scanner and a
/// PrinterService over recording transports. In the "server" collection so test-print telemetry
/// goes to the stand-in server.
/// </summary>
[Collection("server")]
public class PrinterWizardFlowTests
{
    /// <summary>
    /// A documentation-range IPv4 address; opens go to the recording transports, not the network.
    /// </summary>
    private const string Printer = "192.0.2.50";
    private readonly FakePrinters _printers = new();
    private readonly AppSettingsService _settings =
        new(new LocalStorageService(Directory.CreateTempSubdirectory("pos-wizard").FullName));

    static PrinterWizardFlowTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Builds a wizard over the recording PrinterService: occupied maps addresses used by other
    /// slots to their names, and fallback is what the protocol probe returns.
    /// </summary>
    private PrinterWizardViewModel Wizard(
        IReadOnlyDictionary<string, string>? occupied = null,
        INetworkPrinterScanner? scanner = null,
        NetworkPrinterProtocol? fallback = null)
        => new(0, _printers.Service(_settings), occupied, () => new(), scanner, 80, () => [],
            (_, _) => Task.FromResult(fallback));

    /// <summary>Selects the device and sends the test print, as "다음" on step 2 does.</summary>
    private static async Task SendTestPrint(PrinterWizardViewModel wizard, DetectedDevice device)
    {
        // Selecting and then pressing next starts the test print in the background, so the command
        // returns before the print settles.
        wizard.SelectDeviceCommand.Execute(device);
        wizard.NextFromDeviceSelectCommand.Execute(null);
        await Wait.TestPrintSettled(wizard);
    }

    [Fact]
    public async Task Scanned_printer_gets_the_test_print_and_the_confirmed_setup_is_the_result()
    {
        var wizard = Wizard(scanner: new FakeScanner(new DiscoveredNetworkPrinter(Printer, 9100)));

        // The wait subscribes before the command that starts the scan, so the end of the scan
        // cannot be missed.
        Task scanned = Wait.NetworkScanEnd(wizard);
        wizard.NextFromConnectionCheckCommand.Execute(null);
        Assert.True(wizard.IsStep2);
        await scanned;
        DetectedDevice printer = Assert.Single(wizard.Devices, d => d.IsNetwork);
        Assert.True(wizard.HasDevices);

        await SendTestPrint(wizard, printer);
        Assert.True(wizard.IsStep3);
        Assert.Equal(TestPrintState.AskUser, wizard.TestState);
        Assert.Equal(DiagnoseStatus.Success, wizard.SendDataStatus);
        // Exactly one transport was opened, for the scanned address, and it received the test
        // print bytes.
        var (slot, writes) = Assert.Single(_printers.Opened);
        Assert.Equal(Printer, slot.Name);
        Assert.NotEmpty(writes);

        wizard.TestPrintSucceededCommand.Execute(null);
        Assert.True(wizard.IsStep4);
        // Toggling turns the receipt off, as ReceiptEnabled false in the result shows, leaving two
        // order-form copies in the summary.
        wizard.ToggleReceiptCommand.Execute(null);
        wizard.OrderFormCount = 2;
        wizard.NextFromPrintSettingsCommand.Execute(null);
        Assert.True(wizard.IsStep5);
        Assert.Equal("주문서 2장", wizard.SummaryPrintItems);

        PrinterWizardResult result = wizard.BuildResult();
        Assert.Equal(Printer, result.PortName);
        Assert.True(result.UserConfirmedPrinting);
        Assert.Equal((true, 2, false), (result.OrderFormEnabled, result.OrderFormCount, result.ReceiptEnabled));
    }

    [Fact]
    public async Task Raw_port_refused_switches_once_to_the_protocol_that_answers_and_resends()
    {
        _printers.FailOpen = slot => slot.Name == Printer
            ? new InvalidOperationException($"Failed to connect to network printer {Printer}:9100: ConnectionRefused (Connection refused)")
            : null;
        var wizard = Wizard(fallback: NetworkPrinterProtocol.Lpd);
        wizard.ManualNetworkAddress = Printer;
        wizard.AddManualNetworkPrinterCommand.Execute(null);

        await SendTestPrint(wizard, wizard.SelectedDevice!);

        Assert.Equal(TestPrintState.AskUser, wizard.TestState);
        // Two opens in order, raw then LPD, and the saved port name is the LPD one that worked.
        Assert.Equal([Printer, "lpd://" + Printer], _printers.Opened.Select(o => o.Slot.Name));
        Assert.Equal("lpd://" + Printer, wizard.BuildResult().PortName);
    }

    [Fact]
    public async Task Failed_connection_shows_the_cause_and_retry_sends_again()
    {
        // Every open fails with a timeout, so the wizard stops in the error state with its help
        // text.
        _printers.FailOpen = _ => new InvalidOperationException($"Failed to connect to network printer {Printer}: timeout after 3000ms");
        var wizard = Wizard();
        wizard.ManualNetworkAddress = Printer;
        wizard.AddManualNetworkPrinterCommand.Execute(null);

        await SendTestPrint(wizard, wizard.SelectedDevice!);

        Assert.Equal(TestPrintState.Error, wizard.TestState);
        Assert.True(wizard.TestStateNeedsHelp);
        // Connecting failed and sending never ran, so the send status stays pending.
        Assert.Equal((DiagnoseStatus.Fail, DiagnoseStatus.Pending), (wizard.ConnectStatus, wizard.SendDataStatus));
        Assert.Equal(NetworkPrinterGuide.Headline(Printer), wizard.ErrorMessage);
        Assert.NotEmpty(wizard.ErrorGuide);
        Assert.Equal("다시 시도", wizard.RetryButtonText);

        // Opens now succeed, and retrying runs the test print again up to the question to the
        // user, making two opens in all.
        _printers.FailOpen = _ => null;
        await wizard.RetryFromStartCommand.ExecuteAsync(null);
        Assert.Equal(TestPrintState.AskUser, wizard.TestState);
        Assert.Equal(2, _printers.Opened.Count);
    }

    [Fact]
    public async Task No_paper_on_a_serial_port_offers_the_next_speed_and_the_result_keeps_the_confirmed_one()
    {
        var wizard = Wizard();
        // A serial port at 115200, whose next rate in the sweep is 9600.
        var port = new DetectedDevice { Type = "serialport", Name = "/dev/ttyPOS-test", DisplayName = "/dev/ttyPOS-test", RecommendedBaudRate = 115200 };

        await SendTestPrint(wizard, port);
        // The user reports that nothing printed, and the wizard offers the next speed instead of
        // an error.
        wizard.TestPrintFailedCommand.Execute(null);

        Assert.Equal(TestPrintState.NoOutput, wizard.TestState);
        Assert.Equal("다음 속도로 다시 시도", wizard.RetryButtonText);
        await wizard.RetryFromStartCommand.ExecuteAsync(null);
        // The retry reopened the port at 9600, the second rate in the sweep for 115200.
        Assert.Equal([115200, 9600], _printers.Opened.Select(o => o.Slot.BaudRate));

        wizard.TestPrintSucceededCommand.Execute(null);
        // The result keeps the rate the user confirmed, not the recommended one.
        Assert.Equal(9600, wizard.BuildResult().BaudRate);
    }

    [Fact]
    public void Typed_address_must_be_an_ip_not_used_by_another_slot_and_is_then_selected()
    {
        var wizard = Wizard(occupied: new Dictionary<string, string> { [Printer] = "2번 프린터" });

        // 300 is out of range for an IPv4 octet, so the address is rejected.
        wizard.ManualNetworkAddress = "192.168.0.300";
        wizard.AddManualNetworkPrinterCommand.Execute(null);
        Assert.Equal(NetworkPrinterGuide.ManualAddressInvalid, wizard.ManualNetworkAddressError);

        // Same host under another protocol is the same printer.
        wizard.ManualNetworkAddress = $"lpd://{Printer}/raw";
        wizard.AddManualNetworkPrinterCommand.Execute(null);
        Assert.Equal(NetworkPrinterGuide.ManualAddressOccupied("2번 프린터"), wizard.ManualNetworkAddressError);
        Assert.Null(wizard.SelectedDevice);

        // A free address with its own port is accepted, added to the list and selected, which
        // enables the next step.
        wizard.ManualNetworkAddress = "192.0.2.51:9101";
        wizard.AddManualNetworkPrinterCommand.Execute(null);
        Assert.False(wizard.HasManualNetworkAddressError);
        Assert.Equal("192.0.2.51:9101", wizard.SelectedDevice?.Name);
        Assert.Contains(wizard.SelectedDevice!, wizard.Devices);
        Assert.True(wizard.CanGoFromDeviceSelect);
    }

    [Fact]
    public void Leaving_after_step_one_asks_first_and_closes_only_when_confirmed()
    {
        var wizard = Wizard();
        var closed = 0;
        wizard.RequestClose = () => closed++;

        // On step 2, leaving asks first, and cancelling closes nothing.
        wizard.CurrentStep = 2;
        wizard.RequestManualSetupCommand.Execute(null);
        Assert.True(wizard.ShowExitConfirm);
        wizard.CancelManualSetupCommand.Execute(null);
        Assert.Equal((false, 0), (wizard.ShowExitConfirm, closed));

        wizard.RequestManualSetupCommand.Execute(null);
        // Confirming closes the wizard once.
        wizard.ConfirmManualSetupCommand.Execute(null);
        Assert.Equal(1, closed);

        // On step 1, leaving closes at once without asking, bringing the count to 2.
        wizard.CurrentStep = 1;
        wizard.RequestManualSetupCommand.Execute(null);
        Assert.Equal((false, 2), (wizard.ShowExitConfirm, closed));
    }
}
