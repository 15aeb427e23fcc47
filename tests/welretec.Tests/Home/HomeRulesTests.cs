/*
 * Checks how OperationStatusViewModel turns each combination of store status, operation status,
 * manual-closure release and inactive reasons on store 70001 into an indicator, label, meta line
 * and action, and how NoticeListViewModel handles empty and failing pages. Each status case resets
 * the store to its seed on the stub server and overlays its own fields before a load; the finally
 * block restores the seed so later tests in the shared server collection start from it. The notice
 * cases use an in-memory API whose answer the test swaps between loads.
 */
using welretec.Models;
using welretec.Services.Api;
using welretec.Tests.Orders;
using welretec.ViewModels.Common;
using welretec.ViewModels.Home;
using A = welretec.Models.OperationStatusAction;
using I = welretec.Models.StatusIndicator;

namespace welretec.Tests.Home;

/// <summary>What the status bar makes of each store state the stand-in reports, and the notice list's empty and failed loads.</summary>
[Collection("server")]
public sealed class HomeRulesTests
{
    private readonly StubServerFixture _server;

    public HomeRulesTests(StubServerFixture server) => _server = server;

    [Fact]
    public async Task Each_store_state_gets_its_label_meta_and_action()
    {
        const string hours = "09:00 ~ 22:00 (휴게시간 15:00 ~ 16:00)", kyc = "고객확인서(KYC) 작성 필요";
        // Fields set on top of the seed (ACTIVE, OPEN, 09:00~22:00 with a 15:00~16:00 break) → what the bar shows.
        (string Fields, I Indicator, string Text, string Meta, A Action)[] cases =
        [
            ("""{"operationStatus":"OPEN"}""", I.GreenDot, "영업중", hours, A.PauseOperation),
            ("""{"operationStatus":"CLOSED"}""", I.RedDot, "영업 OFF", "영업시간이 아니에요", A.ShowOperationHoursGuide),
            ("""{"operationStatus":"CLOSED","operationSchedule":null}""", I.RedDot, "영업 OFF", "영업시간 설정이 필요해요", A.ShowOperationHoursGuide),
            ("""{"operationStatus":"CLOSED","operationSchedule":{"open24Hours":true}}""", I.RedDot, "영업 OFF", "24시간", A.ShowOperationHoursGuide),
            ("""{"operationStatus":"MANUALLY_CLOSED","manualClosureRelease":"DIRECT","manualClosureReasonLabel":"사장님이 중지"}""",
                I.RedDot, "임시 영업 중지", "사장님이 중지", A.ResumeOperation),
            ("""{"operationStatus":"MANUALLY_CLOSED","manualClosureRelease":"REQUIRES_POS_ONLINE","manualClosureReasonLabel":"POS 꺼짐"}""",
                I.RedDot, "임시 영업 중지", "POS 꺼짐", A.ResumeOrderReception),
            ("""{"operationStatus":"MANUALLY_CLOSED","manualClosureRelease":"NOT_ALLOWED"}""", I.RedDot, "임시 영업 중지", "", A.None),
            ("""{"status":"UNDER_INSPECTION"}""", I.RedDot, "검수중", "입점 검수가 진행 중이에요", A.None),
            ("""{"status":"REJECTED"}""", I.RedDot, "검수반려", "", A.None),
            ("""{"status":"INACTIVE","inactiveReasons":["KYC_REQUIRED","NO_ACTIVE_MENU"]}""",
                I.Warning, "영업정지", kyc + ", 판매중인 메뉴 1개 이상 설정 필요", A.KycCertification),
            ("""{"status":"INACTIVE","inactiveReasons":["PRICE_MISMATCH"]}""", I.Warning, "영업정지", "매장과 동일 가격 적용 필요", A.None),
            ("""{"status":"INACTIVE","inactiveReasons":["POS_LONG_ABSENCE"]}""", I.RedDot, "입점철회", "", A.None),
            // A withdrawal reason with something the owner can fix is a suspension, not a withdrawal.
            ("""{"status":"INACTIVE","inactiveReasons":["ETC_BY_ADMIN","KYC_REQUIRED"]}""", I.Warning, "영업정지", kyc, A.KycCertification),
            ("""{"status":"SUSPENDED"}""", I.RedDot, "확인 불가", "", A.None),
            ("""{"operationStatus":"PAUSED"}""", I.RedDot, "확인 불가", "", A.None),
        ];
        // One view model serves every case, so matching all four values on each case also shows
        // that nothing from the previous case is left behind.
        var status = new OperationStatusViewModel(new StoreApiService(new ApiClient(await OrderStand.AccountAsync(_server))), OrderStand.StoreId);
        try
        {
            foreach (var c in cases)
            {
                await HomeScreenTests.SwitchAsync(_server, c.Fields);
                Assert.NotNull(await status.LoadAsync());
                var s = status.Status;
                // Fields sits on both sides of the tuple so a failing case names its own JSON in
                // the assertion message.
                Assert.Equal((c.Fields, c.Indicator, c.Text, c.Meta, c.Action), (c.Fields, s.Indicator, s.Text, s.Meta, s.Action));
            }
        }
        finally { await HomeScreenTests.SwitchAsync(_server, "{}"); }
    }

    [Fact]
    public async Task No_notices_show_the_empty_state_and_a_failed_page_empties_the_list_but_allows_going_back()
    {
        var onePage = new NoticePage { TotalCount = 4, Items = { new NoticeItem { Title = "a" } } };
        var api = new Notices { Answer = onePage };
        var list = new NoticeListViewModel(api, _ => { });
        await list.LoadAsync();
        // A TotalCount of 4 after one loaded item is enough for NextPageCommand to allow another
        // page.
        Assert.Equal((false, true), (list.IsEmpty, list.NextPageCommand.CanExecute(null)));

        api.Answer = new NoticePage(); // every notice withdrawn
        await list.LoadAsync();
        Assert.Equal((true, 0, false), (list.IsEmpty, list.Notices.Count, list.NextPageCommand.CanExecute(null)));

        api.Answer = onePage;
        await list.LoadAsync();
        // A null Answer makes GetNoticesAsync throw HttpRequestException, so the next page's load
        // fails.
        api.Answer = null; // the next page's request fails
        await list.NextPageCommand.ExecuteAsync(null);
        // The failed load empties the list and zeroes TotalCount, which disables Next, while Page
        // reads 1 and PrevPageCommand stays enabled so the user can still go back.
        Assert.Equal((true, 0, 1), (list.IsEmpty, list.TotalCount, list.Page));
        Assert.Equal((false, true), (list.NextPageCommand.CanExecute(null), list.PrevPageCommand.CanExecute(null)));
    }

    /// <summary>Answers every page with <see cref="Answer"/>; throws like a failed request when it is null.</summary>
    private sealed class Notices : INoticeApiService
    {
        /// <summary>
        /// Mutable so the test can change the answer between loads of the same list; page and size
        /// are ignored.
        /// </summary>
        public NoticePage? Answer;

        public Task<NoticePage> GetNoticesAsync(int page, int size) =>
            Answer is { } a ? Task.FromResult(a) : throw new HttpRequestException("connection refused");
    }
}
