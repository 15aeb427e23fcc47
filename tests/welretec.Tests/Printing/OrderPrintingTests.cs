/*
 * Prints sample orders through PrinterService to the stub server's network printer, and through a
 * socat pseudo-terminal for serial slots. Jobs that reach the network printer are read back as
 * text from /stub/printed. Each test builds its own settings in a fresh temp folder and tags its
 * order with a random number, so it can pick out its own jobs from everything the shared printer
 * has kept. The checks cover which slots each kind of print goes to, copies and paper width in the
 * printed text, the messages shown to the user, serial retries and port usage, and the hosts the
 * network scanner probes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using welretec.Models;
using welretec.Services;
using welretec.Services.Printer;

namespace welretec.Tests.Printing;

/// <summary>Prints through PrinterService to the stand-in network printer (and a socat pty for serial).</summary>
[Collection("server")]
public class OrderPrintingTests
{
    /// <summary>
    /// Passed to ToUserMessage as the success message; when every slot succeeds it comes back
    /// unchanged.
    /// </summary>
    private const string FormOk = "주문서를 출력했습니다.";
    private readonly StubServerFixture _server;

    public OrderPrintingTests(StubServerFixture server)
    {
        _server = server;
        // Registers the code-page encodings, which the serial test needs to call
        // Encoding.GetEncoding(949).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Two items at 16000 less a 1000 store discount gives the 15000 PayAmount. One option with one
    /// choice exercises option printing.
    /// </summary>
    internal static Order SampleOrder(string number) => new()
    {
        Id = "o-" + number,
        OrderNumber = number,
        OrderedAt = new DateTime(2026, 1, 2, 12, 30, 0),
        Customer = new Customer { Nickname = "당근손님" },
        CustomerMemo = "덜 맵게",
        PayAmount = 15000,
        OrderItems =
        {
            new OrderItem
            {
                Quantity = 2, TotalPrice = 16000, DiscountedTotalPrice = 16000,
                Menu = new OrderItemMenu
                {
                    Name = "김치찌개",
                    Options = { new OrderItemOption { Name = "맵기", OptionItems = { new OrderItemOptionItem { Name = "보통" } } } },
                },
            },
        },
        Discounts = { new OrderDiscount { Amount = 1000, CreatedBy = DiscountCreatedBy.Store } },
    };

    /// <summary>
    /// Ten hex characters of a GUID make each test's marker unique among the jobs the shared
    /// printer has collected.
    /// </summary>
    private static string NewNumber() => "N" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>Settings on a temp folder, with the given slots first.</summary>
    private static AppSettingsService Settings(params PrinterSettings[] slots)
    {
        var settings = new AppSettingsService(new LocalStorageService(Directory.CreateTempSubdirectory("pos-print").FullName));
        // Fills the slot positions from the front by assignment, so any positions after the given
        // slots keep their default settings.
        for (var i = 0; i < slots.Length; i++) settings.PrinterSettings[i] = slots[i];
        return settings;
    }

    /// <summary>An active slot on the stand-in printer; both kinds on, one copy each, 80 mm.</summary>
    private PrinterSettings StandIn(Action<PrinterSettings>? change = null)
    {
        // A network slot whose name is host:port points straight at the stub printer's port.
        var slot = new PrinterSettings { Type = "network", Name = $"127.0.0.1:{_server.PrinterPort}", Active = true };
        // The change runs after the defaults are set, so a test overrides only the fields it cares
        // about.
        change?.Invoke(slot);
        return slot;
    }

    /// <summary>Texts of the jobs the stand-in printer kept that contain the marker, once at least count arrived.</summary>
    private async Task<List<string>> PrintedAsync(string marker, int count)
    {
        using var http = new HttpClient();
        // Re-reads the printed list every 50 ms for up to 5 s. At the deadline it returns whatever
        // matched, even if that is fewer than count, so the caller's count assertion shows the
        // shortfall.
        for (var deadline = DateTime.UtcNow.AddSeconds(5); ; await Task.Delay(50))
        {
            using var doc = JsonDocument.Parse(await http.GetStringAsync(_server.Url + "/stub/printed"));
            var texts = doc.RootElement.EnumerateArray().Select(j => j.GetProperty("text").GetString()!)
                .Where(t => t.Contains(marker)).ToList();
            if (texts.Count >= count || DateTime.UtcNow > deadline) return texts;
        }
    }

    /// <summary>
    /// Counts non-overlapping occurrences: "a-x-a" split on "a" gives three parts, so 2.
    /// </summary>
    private static int Occurrences(string text, string part) => text.Split(part).Length - 1;

    /// <summary>
    /// Port 0 asks the OS for a free port; closing the listener right away leaves a port where
    /// connections are refused.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Auto_print_sends_each_kind_to_the_slots_that_have_it_on_with_their_copies_and_paper_width()
    {
        var number = NewNumber();
        // Slot 0 prints two copies of the form and no receipt. Slot 1 prints on 58 mm paper, with
        // no form and with the ingredient section on. Slot 2 is inactive and must receive nothing.
        var printer = new PrinterService(Settings(
            StandIn(s => { s.CountOrderFormPrint = 2; s.ActiveReceiptPrint = false; }),
            StandIn(s => { s.PaperWidthMm = 58; s.ActiveOrderFormPrint = false; s.ActiveIngredientPrint = true; }),
            StandIn(s => s.Active = false)));

        var form = await printer.PrintOrderFormAsync(SampleOrder(number));
        var receipt = await printer.PrintOrderReceiptAsync(SampleOrder(number));

        Assert.Equal(FormOk, form.ToUserMessage(FormOk));
        Assert.Equal([0], form.Slots.Select(s => s.SlotIndex));
        Assert.Equal([1], receipt.Slots.Select(s => s.SlotIndex));
        // Two jobs are expected: slot 0's form, with both copies sent as one job, and slot 1's
        // receipt.
        var jobs = await PrintedAsync(number, 2);
        Assert.Equal(2, jobs.Count);
        // Two copies of the form go out over one connection, on 80 mm (42 columns).
        var formJob = Assert.Single(jobs, j => !j.Contains("총 결제 금액"));
        Assert.Equal(2, Occurrences(formJob, "주문번호: " + number));
        // A 42-character rule is the 80 mm width.
        Assert.Contains(new string('=', 42) + "\n", formJob);
        // The receipt: 58 mm (32 columns), with the origin section the slot asks for.
        var receiptJob = Assert.Single(jobs, j => j.Contains("총 결제 금액"));
        Assert.Contains("\n" + new string('=', 32) + "\n", receiptJob);
        // Ruling out 33 '=' shows the 32-character match is the whole rule, not part of a longer
        // one.
        Assert.DoesNotContain(new string('=', 33), receiptJob);
        // This section appears because slot 1 turned ActiveIngredientPrint on.
        Assert.Contains("[원산지 정보]", receiptJob);
        Assert.Contains("김치찌개", receiptJob);
    }

    [Fact]
    public async Task Manual_and_accept_fallback_prints_go_to_every_active_slot_only_when_no_slot_has_the_kind_on()
    {
        var number = NewNumber();
        // Both active slots have the form turned off, so an automatic form print has no target.
        var settings = Settings(StandIn(s => s.ActiveOrderFormPrint = false), StandIn(s => s.ActiveOrderFormPrint = false));
        var printer = new PrinterService(settings);
        var order = SampleOrder(number);

        var auto = await printer.PrintOrderFormAsync(order);
        // A manual reprint ignores the per-slot flag and goes to every active slot.
        var manual = await printer.PrintOrderFormAsync(order, isReprint: true, manualOnDemand: true);
        // Without auto-print settings, the print falls back to every active slot because no slot
        // has the form on.
        var fallback = await printer.PrintOrderFormAsync(order, markLog: false, applyAutoPrintSettings: false);
        settings.PrinterSettings[1].ActiveOrderFormPrint = true;
        // Once one slot has the form on, the same fallback call goes only to that slot.
        var fallbackWithOneOn = await printer.PrintOrderFormAsync(order, markLog: false, applyAutoPrintSettings: false);

        Assert.Equal("활성화된 프린터가 없습니다.", auto.ToUserMessage(FormOk));
        Assert.Equal([0, 1], manual.Slots.Select(s => s.SlotIndex));
        Assert.Equal([0, 1], fallback.Slots.Select(s => s.SlotIndex));
        Assert.Equal([1], fallbackWithOneOn.Slots.Select(s => s.SlotIndex));
        var jobs = await PrintedAsync(number, 5);
        // 0 + 2 + 2 + 1 = 5 jobs; only the two from the manual reprint carry the reprint marker.
        Assert.Equal(5, jobs.Count);
        Assert.Equal(2, jobs.Count(j => j.Contains("(재출력)")));
    }

    [Fact]
    public async Task Refused_printer_fails_its_slot_and_the_message_names_the_cause()
    {
        var closed = ClosedPort();
        // Slot 0 reaches the printer and slot 1 is refused, which gives a partial failure.
        var settings = Settings(StandIn(), new PrinterSettings { Type = "network", Name = $"127.0.0.1:{closed}", Active = true });
        var printer = new PrinterService(settings);

        var partial = await printer.PrintOrderReceiptAsync(SampleOrder(NewNumber()));
        settings.PrinterSettings[0].Active = false;
        // With slot 0 off, only the refused slot is left, so the whole print fails and the message
        // prefix changes.
        var failed = await printer.PrintOrderReceiptAsync(SampleOrder(NewNumber()));

        // The cause names the slot's host:port and the socket error.
        var cause = $"Failed to connect to network printer 127.0.0.1:{closed}: ConnectionRefused";
        Assert.StartsWith("일부 프린터 인쇄 실패: " + cause, partial.ToUserMessage("영수증을 출력했습니다."));
        Assert.StartsWith("인쇄 실패: " + cause, failed.ToUserMessage("영수증을 출력했습니다."));
    }

    [Fact]
    public async Task Printer_check_before_auto_accept_passes_at_the_first_confirmed_slot_that_opens()
    {
        // Only slots with UserConfirmedPrinting count. The first one is confirmed but refused, and
        // the reachable second one is not confirmed yet, so the check fails until it is.
        var settings = Settings(
            new PrinterSettings { Type = "network", Name = $"127.0.0.1:{ClosedPort()}", Active = true, UserConfirmedPrinting = true },
            StandIn());
        var printer = new PrinterService(settings);

        Assert.False(await printer.IsAnyActivePrinterReachableAsync());
        settings.PrinterSettings[1].UserConfirmedPrinting = true;
        Assert.True(await printer.IsAnyActivePrinterReachableAsync());
    }

    [Fact]
    public async Task Test_print_reaches_the_printer_on_the_slot_paper_width()
    {
        // The test print takes its slot directly, so the settings need no slots at all.
        var result = await new PrinterService(Settings()).PrintTestAsync(StandIn(s => s.PaperWidthMm = 58));

        Assert.True(result.Success, result.Error);
        // No logo was written for this slot.
        Assert.Equal(PrintSlotResult.LogoNone, result.LogoWrite);
        Assert.NotEmpty(await PrintedAsync("용지 폭 58mm 설정", 1));
    }

    /// <summary>Runs socat with a pty linked at port whose bytes go to output.</summary>
    private static async Task<Process> SerialPrinterAsync(string port, string output)
    {
        // -u copies one way, from the pty to the file. ignoreeof keeps the pty open after the
        // printer closes it, so each copy can open the port again.
        var socat = Process.Start(new ProcessStartInfo("socat",
            ["-u", $"pty,raw,echo=0,link={port},ignoreeof", $"OPEN:{output},creat,trunc"]))!;
        // Waits up to 100 × 50 ms = 5 s for socat to create the link.
        for (var i = 0; i < 100 && !File.Exists(port); i++) await Task.Delay(50);
        return socat;
    }

    [Fact]
    public async Task Serial_slot_opens_once_per_copy_and_records_the_port_usage()
    {
        var dir = Directory.CreateTempSubdirectory("pos-serial").FullName;
        var port = Path.Combine(dir, "ttyPOS");
        var output = Path.Combine(dir, "printed.bin");
        using var socat = await SerialPrinterAsync(port, output);
        try
        {
            var number = NewNumber();
            // Two copies of the form and no receipt, so exactly two opens of the port are
            // expected.
            var printer = new PrinterService(Settings(new PrinterSettings
            {
                Type = "serialport", Name = port, BaudRate = 19200, Active = true, CountOrderFormPrint = 2, ActiveReceiptPrint = false,
            }));

            var result = await printer.PrintOrderFormAsync(SampleOrder(number));

            Assert.True(result.AllSucceeded, result.Slots.FirstOrDefault()?.Error);
            var text = "";
            for (var i = 0; i < 100 && Occurrences(text, number) < 2; i++, await Task.Delay(50))
                text = Encoding.GetEncoding(949).GetString(File.ReadAllBytes(output));
            Assert.Equal(2, Occurrences(text, "주문번호: " + number));
            var usage = SerialPortUsageTracker.GetSnapshot(port);
            // One successful open per copy and no failures shows the port is opened once per copy.
            Assert.Equal((2, 0), (usage.SuccessCount, usage.FailureCount));
            Assert.NotNull(usage.LastCloseCompletedAtUtc);
        }
        finally
        {
            socat.Kill();
        }
    }

    [Fact]
    public async Task Serial_open_failure_is_retried_twice_or_once_for_bluetooth_then_reported()
    {
        // The path lies in a freshly created temp folder and is never created, so every open
        // fails.
        var missing = Path.Combine(Directory.CreateTempSubdirectory("pos-serial").FullName, "ttyGONE");
        var slot = new PrinterSettings { Type = "serialport", Name = missing, Active = true };
        var printer = new PrinterService(Settings(slot));

        var result = await printer.PrintOrderReceiptAsync(SampleOrder(NewNumber()));
        // Three failures: the first attempt plus two retries.
        Assert.Equal(3, SerialPortUsageTracker.GetSnapshot(missing).FailureCount);
        slot.IsBluetooth = true;
        await printer.PrintOrderReceiptAsync(SampleOrder(NewNumber()));

        // The tracker keeps counting across prints on the same port, so the Bluetooth slot's
        // attempt plus one retry raises 3 to 5.
        Assert.Equal(5, SerialPortUsageTracker.GetSnapshot(missing).FailureCount);
        Assert.StartsWith("인쇄 실패: ", result.ToUserMessage("영수증을 출력했습니다."));
        Assert.Contains(missing, result.Slots[0].Error);
    }

    [Fact]
    public async Task Scan_probes_only_the_hosts_in_POS_PRINTER_SCAN_HOSTS_unless_addresses_are_injected()
    {
        var probed = new ConcurrentQueue<string>();
        Task<NetworkProbeResult> Probe(IPAddress ip, int port, CancellationToken _)
        {
            probed.Enqueue($"{ip}:{port}");
            return Task.FromResult(($"{ip}:{port}") switch
            {
                "127.0.0.1:9100" or "127.0.0.2:515" => NetworkProbeResult.Answered,
                _ => port == 9100 ? NetworkProbeResult.Refused : NetworkProbeResult.NoReply,
            });
        }
        // The variable is process-wide, so its old value is saved here and restored in the finally
        // block.
        var old = Environment.GetEnvironmentVariable(NetworkPrinterScanner.ScanHostsVariable);
        Environment.SetEnvironmentVariable(NetworkPrinterScanner.ScanHostsVariable, "127.0.0.1, 127.0.0.2,printer.local");
        try
        {
            var found = await new NetworkPrinterScanner(detailedProbe: Probe).ScanAsync(CancellationToken.None);
            Assert.Equal(["127.0.0.1", "lpd://127.0.0.2"], found.Select(f => f.Name));
            Assert.Equal(["127.0.0.1", "127.0.0.2"], probed.Select(p => p.Split(':')[0]).Distinct().Order());

            probed.Clear();
            await new NetworkPrinterScanner(
                localAddresses: () => [(IPAddress.Parse("192.0.2.10"), IPAddress.Parse("255.255.255.252"))],
                detailedProbe: Probe).ScanAsync(CancellationToken.None);
            Assert.Equal(["192.0.2.9"], probed.Select(p => p.Split(':')[0]).Distinct());
        }
        finally
        {
            Environment.SetEnvironmentVariable(NetworkPrinterScanner.ScanHostsVariable, old);
        }
    }
}
