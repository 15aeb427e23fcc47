/*
 * Checks printing rules through their public entry points: how many jobs the printer queue admits
 * and how long callers wait, the order of the serial baud-rate sweep, receipt amounts, title size
 * commands, column layout with Hangul counted as two columns, and which transport a printer slot
 * yields. The static constructor registers code page 949 before any test decodes builder output
 * with it.
 */
using System.Text;
using welretec.Models;
using welretec.Services.Printer;

namespace welretec.Tests.Printing;

public class PrintingRulesTests
{
    private static readonly Encoding Cp949;

    static PrintingRulesTests()
    {
        // On .NET, GetEncoding(949) fails unless the code-pages provider is registered first, so
        // this line must run before the next.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp949 = Encoding.GetEncoding(949);
    }

    /// <summary>
    /// Decodes printer output with code page 949 so assertions can compare it against ordinary
    /// Korean strings.
    /// </summary>
    private static string Text(byte[] bytes) => Cp949.GetString(bytes);

    [Fact]
    public async Task Queue_runs_one_job_at_a_time_and_refuses_past_its_limit()
    {
        // With a limit of 2 and no default wait, the first call enters at once, the second waits,
        // and the third finds the queue full and returns null instead of waiting.
        var queue = new BoundedPrinterQueue(2, null);

        var first = await queue.TryEnterAsync(CancellationToken.None, null);
        // Not awaited, because it stays pending while the first job holds the queue, which the
        // IsCompleted check relies on.
        var second = queue.TryEnterAsync(CancellationToken.None, null);
        var third = await queue.TryEnterAsync(CancellationToken.None, null);

        Assert.NotNull(first);
        Assert.False(second.IsCompleted);
        Assert.Null(third);
        // Disposing the first handle frees the running place, which lets the pending second
        // request complete with a non-null handle.
        first!.Dispose();
        using var next = await second;
        Assert.NotNull(next);
    }

    [Fact]
    public async Task Queue_wait_that_times_out_or_is_cancelled_gives_up_its_place()
    {
        // With one job held, a call passing null as its own timeout uses this 50 ms default and
        // returns null when it expires; in the previous test, with no default, such a call kept
        // waiting.
        var queue = new BoundedPrinterQueue(2, TimeSpan.FromMilliseconds(50));
        var held = await queue.TryEnterAsync(CancellationToken.None, null);

        Assert.Null(await queue.TryEnterAsync(CancellationToken.None, null));
        // A per-call timeout of 10 ms takes the place of the default and also ends in null.
        Assert.Null(await queue.TryEnterAsync(CancellationToken.None, TimeSpan.FromMilliseconds(10)));
        using var cancel = new CancellationTokenSource(20);
        // Cancellation under an infinite timeout surfaces as an OperationCanceledException, not as
        // null.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queue.TryEnterAsync(cancel.Token, Timeout.InfiniteTimeSpan));

        // Had any of those kept its place, this one would be refused (limit 2).
        var waiting = queue.TryEnterAsync(CancellationToken.None, TimeSpan.FromSeconds(5));
        // Releasing the held job is what admits the five-second waiter.
        held!.Dispose();
        using var admitted = await waiting;
        Assert.NotNull(admitted);
    }

    [Fact]
    public void Baud_sweep_starts_at_the_given_rate_then_tries_each_other_common_rate_once()
    {
        // Traced from both cases: the given rate comes first, then 9600, 115200, 19200, 38400 and
        // 57600 with the given rate skipped. So 115200 yields five rates, and 4800, which is not
        // in that list, yields six.
        Assert.Equal([115200, 9600, 19200, 38400, 57600], SerialPrinterTransport.GetBaudRateSweep(115200));
        Assert.Equal([4800, 9600, 115200, 19200, 38400, 57600], SerialPrinterTransport.GetBaudRateSweep(4800));
    }

    [Fact]
    public void Receipt_lists_discounts_as_negative_and_splits_the_paid_amount_into_supply_and_vat()
    {
        // Items 16,000, store discount 1,000, paid 15,000.
        var text = Text(ReceiptFormatter.BuildOrderReceipt(OrderPrintingTests.SampleOrder("R1"), false, false));

        // " +" allows any run of padding spaces between label and amount, and N0 formats amounts
        // with the current culture's thousands separator.
        Assert.Matches($"총 주문 금액 +{16000m:N0}\n", text);
        // The discount amount carries its own minus sign after the padding, apart from the "- "
        // that starts the label.
        Assert.Matches($"- 매장 할인 +-{1000m:N0}\n", text);
        // The paid 15,000 is split at 10% VAT: supply is 15,000 / 1.1 = 13,636.36, printed as
        // 13,636, and VAT is 1,364, so the two lines add back to 15,000.
        Assert.Matches($"공급가 +{13636m:N0}\n", text);
        Assert.Matches($"부가세 +{1364m:N0}\n", text);
    }

    [Fact]
    public void Title_is_double_height_only_on_narrow_paper_and_double_size_on_80mm()
    {
        var order = OrderPrintingTests.SampleOrder("T1");
        // GS ! n is the ESC/POS character size command: 0x01 doubles the height only, and 0x11
        // doubles both width and height.
        byte[] SizeCommand(byte size) => [0x1D, 0x21, size];

        // The narrow form must contain the height-only command and must not contain the
        // double-size one.
        var narrow = ReceiptFormatter.BuildOrderForm(order, false, PaperWidth.Columns58);
        var wide = ReceiptFormatter.BuildOrderForm(order, false, PaperWidth.Columns80);

        Assert.True(narrow.AsSpan().IndexOf(SizeCommand(0x01)) >= 0);
        Assert.True(narrow.AsSpan().IndexOf(SizeCommand(0x11)) < 0);
        Assert.True(wide.AsSpan().IndexOf(SizeCommand(0x11)) >= 0);
    }

    [Fact]
    public void Layout_counts_hangul_as_two_columns_when_fitting_cells_and_wrapping_lines()
    {
        // 20 columns, two half cells: each gets (int)(20 * 0.5) - 1 = 9 columns.
        var table = new EscPosBuilder(20)
            .TableRow(EscPosBuilder.Col("가나다라마바", 0.5), EscPosBuilder.Col("12", 0.5, TableAlign.Right))
            .Build();
        // Each cell has 9 columns and each Hangul syllable takes 2. "가나다라" fills 8 columns plus
        // one space, "마바" wraps to a second row padded to 9, the right-aligned "12" is padded to 9
        // on the first row, and the empty cell becomes nine spaces on the second row.
        Assert.Equal("가나다라 " + "       12\n" + "마바     " + "         \n", Text(table));

        // Width 10 wraps at spaces. "가나다 라마바사" is 6 + 1 + 8 = 15 columns, so it breaks at the
        // space. "hello world" would be 11 columns, so the line breaks after "hello", and "world
        // foo" fits in 9.
        var wrapped = new EscPosBuilder(10).WrappedLine("가나다 라마바사").WrappedLine("hello world foo").Build();
        Assert.Equal("가나다\n라마바사\nhello\nworld foo\n", Text(wrapped));
    }

    [Fact]
    public void Centred_cell_fills_its_whole_budget_so_the_next_cell_keeps_its_column()
    {
        var table = new EscPosBuilder(20)
            .TableRow(EscPosBuilder.Col("1", 0.5, TableAlign.Center), EscPosBuilder.Col("x", 0.5))
            .Build();
        // Both cells have a budget of 9, so the centred "1" gets four spaces on each side and "x"
        // starts at column 9, just as it would after a left-aligned cell.
        Assert.Equal("    1    " + "x        \n", Text(table));
    }

    [Fact]
    public void Cell_too_narrow_for_its_first_character_still_prints_one_character_per_row()
    {
        // Budgets 1 and 0: "가" is wider than its cell, and nothing fits the second one.
        var table = new EscPosBuilder(20)
            .TableRow(EscPosBuilder.Col("가나", 0.1), EscPosBuilder.Col("ab", 0.05))
            .Build();
        // Each row prints one character per cell even when it overflows. The first budget is
        // (int)(20*0.1)-1 = 1 yet holds a width-2 syllable, and the second is (int)(20*0.05)-1 = 0
        // yet holds one letter, so the text ends after two rows.
        Assert.Equal("가a\n나b\n", Text(table));
    }

    [Fact]
    public void Only_a_slot_stored_as_network_may_name_its_printer_by_hostname()
    {
        // Under the network type, host:port becomes a raw network transport whose address is split
        // at the colon into the host and port 9100.
        using var byHostname = PrinterTransportFactory.Create(new PrinterSettings { Type = "network", Name = "kitchen-printer:9100" });
        // The same kind of bare name stored under "usb" stays a USB transport.
        using var queueName = PrinterTransportFactory.Create(new PrinterSettings { Type = "usb", Name = "kitchen-printer" });
        using var lpd = PrinterTransportFactory.Create(new PrinterSettings { Type = "network", Name = "lpd://kitchen-printer/raw" });

        Assert.Equal(new NetworkPrinterAddress("kitchen-printer", 9100), Assert.IsType<NetworkPrinterTransport>(byHostname).Address);
        Assert.IsType<UsbPrinterTransport>(queueName);
        Assert.IsType<LpdPrinterTransport>(lpd);
    }
}
