/*
 * Builds the ESC/POS byte streams for three printouts: the order form, the customer receipt with
 * its price and VAT lines, and a printer test page. Each builder makes a fresh EscPosBuilder for
 * the column count and writes the header, table rows and separators in a fixed order. It then
 * feeds and cuts before calling Build. The order form and the receipt share the same header block
 * and differ only in their table columns and totals. The test output can carry a second logo page
 * with its own cut, loaded once from an embedded resource; if loading or building the logo fails,
 * the failure is logged and printing goes on without it.
 */
using System.Linq;
using welretec.Models;

namespace welretec.Services.Printer;

// 주문서/영수증 ESC/POS 출력 포맷터.
// 용지 폭(열 수)에 따라 제목 크기와 표 폭이 달라진다.
public static class ReceiptFormatter
{
    /// <summary>
    /// Paper narrower than PaperWidth.Columns80 gets a 1x2 title and wider paper gets 2x2, so a
    /// double-width title is used only from the 80 mm column count up.
    /// </summary>
    private static EscPosBuilder TitleSize(EscPosBuilder b) => b.Columns < PaperWidth.Columns80 ? b.Size(1, 2) : b.Size(2, 2);
    /// <summary>
    /// Raises any column count below 2, including zero or a negative value, to 2 before it reaches
    /// EscPosBuilder.
    /// </summary>
    private static int ClampColumns(int columns) => System.Math.Max(2, columns);

    public static byte[] BuildOrderForm(Order order, bool isReprint, int columns = PaperWidth.Columns80)
    {
        var b = new EscPosBuilder(ClampColumns(columns)).Init();
        // The title and order number are printed in bold title size, and isReprint puts a reprint
        // marker on its own line. Bold, centring and size stay set afterwards, so the next line
        // must reset them before the body.
        TitleSize(b.AlignCenter().Bold(true)).Line("[당근 포장 주문] " + (isReprint ? "\n(재출력)" : "")).Feed(2)
            .Line("주문번호: " + order.OrderNumber).Feed(2);
        b.AlignLeft().Bold(false).NormalSize();
        b.Line("주문일시: " + FormatOrderedAt(order.OrderedAt));
        b.DrawLine('-');
        b.Bold(true).Text("고객명").Bold(false).Line(" : " + order.Customer.Nickname);
        b.Feed(1);
        b.Bold(true).Text("요청사항").Bold(false).Line(" : " + order.CustomerMemo);
        b.DrawLine('=');
        // Column widths are fractions of the line that add up to 1 (0.7 + 0.3), and the last
        // argument sets bold for that cell.
        b.TableRow(
            EscPosBuilder.Col("상품명", 0.7, TableAlign.Left, false),
            EscPosBuilder.Col("수량", 0.3, TableAlign.Right, false)
        );
        b.DrawLine('=');
        foreach (var item in order.OrderItems)
        {
            // 상품 행은 bold, 옵션 행은 비볼드에 수량 공란.
            b.TableRow(
                EscPosBuilder.Col(item.Menu.Name, 0.7, TableAlign.Left, true),
                EscPosBuilder.Col(item.Quantity.ToString(), 0.3, TableAlign.Right, true)
            );
            // Lists every option item of every option group on the menu under its product. The
            // name column widens to 0.85 because the quantity cell stays empty.
            foreach (var option in item.Menu.Options)
                foreach (var opt in option.OptionItems)
                    b.TableRow(
                        EscPosBuilder.Col("└ " + opt.Name, 0.85, TableAlign.Left, false),
                        EscPosBuilder.Col("", 0.15, TableAlign.Right, false)
                    );
        }
        b.DrawLine('=');
        b.TableRow(
            EscPosBuilder.Col("총 메뉴 수량", 0.7, TableAlign.Left, true),
            EscPosBuilder.Col(order.TotalQuantity.ToString(), 0.3, TableAlign.Right, true)
        );
        b.DrawLine('-');
        b.Feed(2).Cut(3);
        return b.Build();
    }

    public static byte[] BuildOrderReceipt(Order order, bool includeIngredient, bool isReprint, int columns = PaperWidth.Columns80)
    {
        var b = new EscPosBuilder(ClampColumns(columns)).Init();
        TitleSize(b.AlignCenter().Bold(true)).Line("[당근 포장 주문] " + (isReprint ? "\n(재출력)" : "")).Feed(2)
            .Line("주문번호: " + order.OrderNumber).Feed(2);
        b.AlignLeft().Bold(false).NormalSize();
        b.Line("주문일시: " + FormatOrderedAt(order.OrderedAt));
        b.DrawLine('-');
        b.Bold(true).Text("고객명").Bold(false).Line(" : " + order.Customer.Nickname);
        b.Feed(1);
        b.Bold(true).Text("요청사항").Bold(false).Line(" : " + order.CustomerMemo);
        b.DrawLine('=');
        b.TableRow(
            EscPosBuilder.Col("상품명", 0.6, TableAlign.Left, false),
            EscPosBuilder.Col("수량", 0.16, TableAlign.Right, false),
            EscPosBuilder.Col("금액", 0.24, TableAlign.Right, false)
        );
        b.DrawLine('=');
        foreach (var item in order.OrderItems)
        {
            // 상품 행은 bold, 옵션 행은 비볼드.
            b.TableRow(
                EscPosBuilder.Col(item.Menu.Name, 0.6, TableAlign.Left, true),
                EscPosBuilder.Col(item.Quantity.ToString(), 0.1, TableAlign.Center, true),
                EscPosBuilder.Col(item.DiscountedTotalPrice.ToString("N0"), 0.3, TableAlign.Right, true)
            );
            foreach (var option in item.Menu.Options)
                foreach (var opt in option.OptionItems)
                    b.TableRow(
                        EscPosBuilder.Col("└ " + opt.Name, 0.6, TableAlign.Left, false),
                        EscPosBuilder.Col(" ", 0.1, TableAlign.Center, false),
                        EscPosBuilder.Col(opt.TotalPrice.ToString("N0"), 0.3, TableAlign.Right, false)
                    );
        }
        // The order total sums only the discounted item prices; option prices are printed per line
        // but not added in here.
        decimal totalPrice = order.OrderItems.Sum(i => i.DiscountedTotalPrice);
        // Supply price and VAT come from the amount actually paid, not from totalPrice, so
        // discounts are already reflected in them.
        var (supplyPrice, taxPrice) = SupplyAndTax(order.PayAmount);
        b.DrawLine('-');
        b.TableRow(
            EscPosBuilder.Col("총 주문 금액", 0.6, TableAlign.Left, false),
            EscPosBuilder.Col(totalPrice.ToString("N0"), 0.4, TableAlign.Right, false)
        );
        // Each discount is printed with a leading minus and thousands separators, so an Amount of
        // 1500 shows as "-1,500".
        foreach (var d in order.DiscountLines)
            b.TableRow(
                EscPosBuilder.Col("- " + d.Label, 0.6, TableAlign.Left, false),
                EscPosBuilder.Col($"-{d.Amount:N0}", 0.4, TableAlign.Right, false)
            );
        b.TableRow(
            EscPosBuilder.Col("공급가", 0.6, TableAlign.Left, false),
            EscPosBuilder.Col(supplyPrice.ToString("N0"), 0.4, TableAlign.Right, false)
        );
        b.TableRow(
            EscPosBuilder.Col("부가세", 0.6, TableAlign.Left, false),
            EscPosBuilder.Col(taxPrice.ToString("N0"), 0.4, TableAlign.Right, false)
        );
        b.DrawLine('-');
        b.TableRow(
            EscPosBuilder.Col("총 결제 금액", 0.7, TableAlign.Left, true),
            EscPosBuilder.Col(order.PayAmount.ToString("N0"), 0.3, TableAlign.Right, true)
        );
        b.DrawLine('-');
        // When includeIngredient is set, the receipt gets a fixed origin-information notice, and
        // the notice text goes through WrappedLine.
        if (includeIngredient)
        {
            b.Line("[원산지 정보]");
            b.WrappedLine("매장 게시 원산지 정보를 확인해 주세요.");
        }
        b.Feed(2).Cut(3);
        return b.Build();
    }

    public sealed record TestPages(byte[] Text, byte[]? Logo)
    {
        /// <summary>
        /// Puts the text bytes first and the logo bytes after them, so one write prints the text
        /// page, cuts, and then prints the logo page.
        /// </summary>
        public byte[] Joined => Logo is null ? Text : Text.Concat(Logo).ToArray();
    }

    internal const string TestLogoResourceName = "valnovex_test_logo.pbm";
    internal const string TestLogoFollowsLine = "뒤따라 당근이 그림도 출력돼요";
    /// <summary>
    /// Lazy runs the load and parse at most once, on the first read of TestLogoImage. A null result
    /// is cached as well, so a missing resource is not looked up again.
    /// </summary>
    private static readonly System.Lazy<PbmImage?> TestLogo = new(LoadTestLogo);
    internal static PbmImage? TestLogoImage => TestLogo.Value;

    /// <summary>
    /// Returns null instead of throwing when the resource is absent or fails to read or parse, and
    /// logs a warning in both cases.
    /// </summary>
    private static PbmImage? LoadTestLogo()
    {
        try
        {
            using var stream = typeof(ReceiptFormatter).Assembly
                .GetManifestResourceStream(TestLogoResourceName);
            if (stream is null)
            {
                AppLogger.Warn("Printer", "테스트 로고 리소스 없음 — 로고 없이 출력: " + TestLogoResourceName);
                return null;
            }
            // The resource is copied into memory because PbmImage.Parse takes a byte array.
            using var buffer = new System.IO.MemoryStream();
            stream.CopyTo(buffer);
            return PbmImage.Parse(buffer.ToArray());
        }
        catch (System.Exception e)
        {
            AppLogger.Warn("Printer", "테스트 로고 로드 실패 — 로고 없이 출력: " + e.Message);
            return null;
        }
    }

    // 프린터 테스트 출력. 로고가 있으면 본문 뒤에 별도 장으로 붙는다.
    public static TestPages BuildTestPages(int paperWidthMm = PaperWidth.Mm80) =>
        BuildTestPages(paperWidthMm, TestLogoImage);

    /// <summary>
    /// The logo page is built first so the text page mentions it only when it was built; if
    /// BuildTestLogoPage returns null, that line is left out.
    /// </summary>
    internal static TestPages BuildTestPages(int paperWidthMm, PbmImage? logo)
    {
        int columns = PaperWidth.ColumnsFor(paperWidthMm);
        byte[]? logoPage = logo is null ? null : BuildTestLogoPage(paperWidthMm, columns, logo);
        var b = new EscPosBuilder(columns).Init();
        b.Feed(1)
            .AlignCenter().Bold(true).NormalSize()
            .Line("[당근 POS] 프린터 테스트")
            .Line("사장님 대박 나세요!")
            .Bold(false).Feed(1)
            .DrawLine('-').Line($"용지 폭 {PaperWidth.Normalize(paperWidthMm)}mm 설정").DrawLine('-');
        if (logoPage is not null)
            b.Line(TestLogoFollowsLine);
        b.Feed(4).Cut(3);
        return new TestPages(b.Build(), logoPage);
    }

    public static byte[] BuildTest(int paperWidthMm = PaperWidth.Mm80) =>
        BuildTestPages(paperWidthMm).Joined;

    internal static byte[] BuildTest(int paperWidthMm, PbmImage? logo) =>
        BuildTestPages(paperWidthMm, logo).Joined;

    private static byte[]? BuildTestLogoPage(int paperWidthMm, int columns, PbmImage logo)
    {
        try
        {
            // Centres the image with a left margin of half the spare dots. For example, 576 dots
            // and a 384-pixel logo give (576 − 384) / 2 = 96. A logo wider than the paper gives a
            // negative value, which is clamped to 0.
            int offset = System.Math.Max(
                0,
                (PaperWidth.DotsFor(paperWidthMm) - logo.Width) / 2);
            // The margin is set back to 0 after the image so the offset does not carry into later
            // output.
            return new EscPosBuilder(columns)
                .Init()
                .Feed(1)
                .AlignLeft()
                .LeftMargin(offset)
                .DownloadedBitImage(logo.Width, logo.Height, logo.Bits)
                .Feed(4)
                .LeftMargin(0)
                .Cut(3)
                .Build();
        }
        catch (System.ArgumentOutOfRangeException e)
        {
            // An ArgumentOutOfRangeException from the builder drops only the logo page, and the
            // text page still prints.
            AppLogger.Warn(
                "Printer",
                $"테스트 로고 GS * 한도 초과 — 그림 장 없이 출력 ({paperWidthMm}mm): {e.Message}");
            return null;
        }
    }

    public static (decimal Supply, decimal Tax) SupplyAndTax(decimal payAmount)
    {
        // Splits a VAT-inclusive amount: supply is the amount × 10/11 rounded by Math.Round, and
        // tax is the remainder, so the two always add up to payAmount. For example, 10,000 gives
        // 9,090.9…, which rounds to 9,091, leaving tax of 909.
        decimal supply = System.Math.Round(payAmount * 10m / 11m);
        return (supply, payAmount - supply);
    }

    /// <summary>
    /// Formats the order time as year-month-day with a 24-hour hour and minutes, and no seconds.
    /// </summary>
    private static string FormatOrderedAt(System.DateTime dt) => dt.ToString("yyyy-MM-dd HH:mm");
}
