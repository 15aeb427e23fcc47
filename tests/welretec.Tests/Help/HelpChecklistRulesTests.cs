using welretec.Services.Diagnostics;
using welretec.ViewModels.Help;

namespace welretec.Tests.Help;

public class HelpChecklistRulesTests
{
    [Fact]
    public async Task Checklist_answers_decide_the_next_step_the_send_and_the_note()
    {
        var now = new DateTime(2025, 1, 1, 9, 0, 0, DateTimeKind.Utc);
        var sent = new List<(string Store, string Note)>();
        var results = new Queue<LogReportResult>([LogReportResult.Success, LogReportResult.NoLogs]);
        var vm = new HelpRequestViewModel(
            requiresStoreName: true,
            send: (store, note) => { sent.Add((store, note)); return Task.FromResult(results.Dequeue()); },
            utcNow: () => now);

        // Login: Next waits for all three answers; the browser item is answered by either choice.
        vm.Open();
        vm.SelectProblemCommand.Execute(HelpProblem.Login);
        var login = vm.Checklist;
        login[0].IsChecked = true;
        login[2].IsChecked = true;
        Assert.False(vm.NextCommand.CanExecute(null));
        login[1].SelectedBrowserSetup = login[1].BrowserSetupOptions[1]; // 설정하지 못했어요
        Assert.True(vm.NextCommand.CanExecute(null));
        vm.NextCommand.Execute(null);
        Assert.Equal(HelpStep.Resolution, vm.Step);
        vm.UnresolvedCommand.Execute(null);
        Assert.Equal((HelpStep.Request, 3), (vm.Step, vm.CurrentStep));

        // The store name is required; the note lists every item with its answer.
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("매장명을 입력해주세요.", vm.ErrorMessage);
        Assert.Empty(sent);
        vm.StoreName = " 테스트 매장 ";
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(HelpStep.Submitted, vm.Step);
        Assert.Equal(("테스트 매장", HelpRequestTests.Lines(
            "문제 유형: 로그인이 안돼요",
            "[확인함] " + login[0].Title,
            "[미확인] " + login[1].Title,
            "웹 브라우저 설정 결과: 설정하지 못했어요",
            "[확인함] " + login[2].Title,
            "",
            "문제 상황:",
            "(입력하지 않음)")), Assert.Single(sent));

        // Reopening clears the answers. Printer: "확인하지 못했어요" still answers the comparison item;
        // "종료하니 나와요" is what the request step points out. 해결됐어요 ends the dialog.
        vm.CloseCommand.Execute(null);
        vm.Open();
        Assert.Equal("", vm.StoreName);
        Assert.False(login[0].IsChecked);
        vm.SelectProblemCommand.Execute(HelpProblem.Printer);
        var printer = vm.Checklist;
        printer[0].IsChecked = printer[1].IsChecked = printer[3].IsChecked = true;
        printer[2].SelectedComparison = printer[2].ComparisonOptions[2]; // 확인하지 못했어요
        Assert.True(vm.CanNext);
        Assert.False(vm.PrintsOnlyAfterClosingOthers);
        printer[2].SelectedComparison = printer[2].ComparisonOptions[0]; // 다른 프로그램을 종료하니 나와요
        Assert.True(vm.PrintsOnlyAfterClosingOthers);
        vm.NextCommand.Execute(null);
        vm.ResolvedCommand.Execute(null);
        Assert.Equal((HelpStep.Resolved, "해결돼서 다행이에요!"), (vm.Step, vm.FinishTitle));

        // Other skips the checklist. A send within 5 s of the last one is refused, even after reopening;
        // a NoLogs answer keeps the form open with its message.
        vm.CloseCommand.Execute(null);
        vm.Open();
        vm.SelectProblemCommand.Execute(HelpProblem.Other);
        Assert.Equal((HelpStep.Request, 2), (vm.Step, vm.CurrentStep));
        vm.StoreName = "테스트 매장";
        now = now.AddSeconds(4);
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("잠시 후 다시 보내주세요.", vm.ErrorMessage);
        now = now.AddSeconds(1);
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(2, sent.Count);
        Assert.Equal((HelpStep.Request, "보낼 진단 로그가 없어요. 잠시 후 다시 시도해주세요."), (vm.Step, vm.ErrorMessage));
    }
}
