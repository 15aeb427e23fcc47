/*
 * Runs a help-request dialog in steps: the user picks a problem, answers a login or printer
 * checklist, says whether that fixed it, and otherwise sends a request with a generated report.
 * Steps change only through MoveTo, which clears the error and refreshes every bound property so
 * the step flags, titles and progress stay current. Each checklist item calls back into the view
 * model when its answer changes, which refreshes Next and the summary. Open resets the answers
 * before each use, and IsSending plus a five-second throttle keep sends from overlapping or
 * repeating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Services;
using welretec.Services.Diagnostics;

namespace welretec.ViewModels.Help
{
    public partial class HelpRequestViewModel : ViewModelBase
    {
        /// <summary>
        /// Takes the trimmed store name and the report text. Its LogReportResult decides between
        /// the Submitted step and an error message.
        /// </summary>
        private readonly Func<string, string, Task<LogReportResult>> _send;
        /// <summary>
        /// Clock used only by the resend throttle. Tests can inject it, and it falls back to
        /// DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Set before the send is awaited, so a failed or thrown send also starts the five-second
        /// wait.
        /// </summary>
        private DateTime? _lastSendUtc;
        private HelpStep _step;
        private HelpProblem _problem;

        [ObservableProperty] private string _storeName = "";
        [ObservableProperty] private string _note = "";
        [ObservableProperty] private string? _errorMessage;
        [ObservableProperty] private bool _isSending;

        /// <summary>
        /// Order matters here: the constructor replaces the item at index 1 to append an
        /// OS-specific browser guide.
        /// </summary>
        private readonly HelpCheckItem[] _loginItems =
        [
            new("포장주문 입점신청서를 제출했는지 확인해 주세요.",
                "새싹 POS는 입점 신청서가 제출된 가게만 로그인할 수 있어요. 아직 신청을 완료하지 않았다면 포장주문 입점신청서를 먼저 제출해 주세요."),
            new("로그인에 사용하는 웹 브라우저를 확인해 주세요.",
                "Internet Explorer나 구형 Microsoft Edge에서는 로그인이 안 될 수 있어요. Chrome, Firefox 또는 신형 Microsoft Edge를 기본 웹 브라우저로 설정한 뒤 다시 로그인해 주세요.\n\n어떤 브라우저인지 모르겠다면\nChrome을 다운로드해 설치하고, 기본 웹 브라우저로 설정해 주세요. 설치가 안 되거나 변경 후에도 로그인이 안 되면 도움요청을 보내주세요.",
                requiresBrowserSetup: true),
            new("현재 전화번호로 로그인한 새싹 앱에서, 포장주문 입점신청서를 제출한 비즈프로필이 보이는지 확인해 주세요.",
                "가게에 연결된 새싹 POS로 로그인을 하려면 해당 가게 비즈프로필의 소유자 또는 운영자로 등록된 계정이어야 해요.\n\n가게 비즈프로필 확인 방법\n새싹 앱 > 나의 새싹 > 비즈프로필 관리 > 비즈프로필 확인 가능\n새싹비즈니스 (PC) > 로그인 후 홈에서 비즈프로필 확인 가능")
        ];

        /// <summary>
        /// PrintsOnlyAfterClosingOthers reads the comparison item by index 2, so reordering this
        /// list changes that flag.
        /// </summary>
        private readonly HelpCheckItem[] _printerItems =
        [
            new("실제 주문에서 출력되는지 확인해 주세요.",
                "프린터 주문 테스트가 실패하더라도 실제 주문에서는 출력될 수 있어요. 실제 주문으로 연결이 되는지 확인해주세요."),
            new("프린터에 연결된 COM 포트 연결을 모두 시도해 주세요.",
                "연결을 시도하지 않은 COM 포트에서 연결이 될 수 있어요."),
            new("다른 프로그램을 종료한 뒤, 새싹 POS만 사용할 때 출력되는지 확인해 주세요.",
                "같은 프린터를 사용하는 다른 프로그램을 잠시 종료하고, 새싹 POS에서 다시 출력해 주세요. 종료 전후의 출력 결과를 비교해 함께 사용할 때의 문제를 확인하려고 해요.",
                requiresPrinterComparison: true),
            new("프린터 전원 혹은 영수증 용지가 부족하지 않은지 확인해 주세요.")
        ];

        public HelpRequestViewModel(
            bool requiresStoreName,
            Func<string, string, Task<LogReportResult>> send,
            Func<DateTime>? utcNow = null)
        {
            RequiresStoreName = requiresStoreName;
            _send = send;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            // Only Windows older than 10 gets the Control Panel path. Windows 10 and later, and
            // any non-Windows OS, get the Settings > Apps path.
            var browserChangeGuide = OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10) ?
                "제어판 > 기본 프로그램 > 기본 프로그램 설정에서 사용할 브라우저를 선택해 기본 프로그램으로 설정해 주세요." :
                "PC에서 설정 > 앱 > 기본 앱에서 사용할 브라우저를 선택해 기본 브라우저로 설정해 주세요.";
            // The item is rebuilt with the same title and flag. This runs before the AnswerChanged
            // wiring below so that the new item, not the discarded one, gets the callback.
            _loginItems[1] = new HelpCheckItem(
                _loginItems[1].Title,
                _loginItems[1].Detail + "\n\n웹 브라우저 변경 방법\n" + browserChangeGuide,
                requiresBrowserSetup: true);
            foreach (var item in _loginItems.Concat(_printerItems))
                item.AnswerChanged = NotifyAnswersChanged;
        }

        private void NotifyAnswersChanged()
        {
            OnPropertyChanged(nameof(CanNext));
            OnPropertyChanged(nameof(CheckedSummary));
            OnPropertyChanged(nameof(PrintsOnlyAfterClosingOthers));
            NextCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// CanNext depends on IsSending, so a send starting or finishing must refresh Next like an
        /// answer change does.
        /// </summary>
        partial void OnIsSendingChanged(bool value) => NotifyAnswersChanged();

        public bool RequiresStoreName { get; }
        public Action? RequestClose { get; set; }
        public bool IsOpen { get; private set; }

        public HelpStep Step => _step;
        public HelpProblem Problem => _problem;

        public bool IsCategory => _step == HelpStep.Category;
        public bool IsChecklist => _step == HelpStep.Checklist;
        public bool IsResolution => _step == HelpStep.Resolution;
        public bool IsRequest => _step == HelpStep.Request;
        public bool IsFinished => _step is HelpStep.Resolved or HelpStep.Submitted;
        public bool CanGoBack => !IsCategory && !IsFinished;
        public string ProblemLabel => _problem switch
        {
            HelpProblem.Login => "로그인이 안돼요",
            HelpProblem.Printer => "프린터 연결에 문제가 있어요",
            _ => "그 외 다른 문제가 있어요"
        };

        public string Title => IsCategory ? "도움요청" : $"도움요청 · {ProblemLabel}";
        /// <summary>
        /// The Other problem skips the checklist, so its Request screen is step 2. Login or Printer
        /// at Request is step 3, and Resolved and Submitted also fall through to 3.
        /// </summary>
        public int CurrentStep => IsCategory ? 1 : IsChecklist || IsResolution ? 2 : IsRequest && _problem == HelpProblem.Other ? 2 : 3;
        public bool Step2Reached => CurrentStep >= 2;
        public bool Step3Reached => CurrentStep >= 3;
        public string FinishTitle => _step == HelpStep.Submitted ? "도움요청이 접수됐어요" : "해결돼서 다행이에요!";
        public string FinishDetail => _step == HelpStep.Submitted ? "보내주신 내용과 진단 정보를 함께 확인할게요." : "도움이 더 필요하면 언제든 도움요청을 눌러주세요.";
        public string ChecklistTitle => _problem == HelpProblem.Login
            ? "로그인 문제, 3가지를 확인해 주세요"
            : "프린터 연결, 4가지를 확인해 주세요";
        public IReadOnlyList<HelpCheckItem> Checklist =>
            _problem == HelpProblem.Login ? _loginItems : _printerItems;

        /// <summary>
        /// Comes out true only for a printer problem whose comparison item says printing works
        /// after closing other programs.
        /// </summary>
        public bool PrintsOnlyAfterClosingOthers =>
            _problem == HelpProblem.Printer &&
            _printerItems[2].SelectedComparison?.Result == PrinterComparisonResult.PrintsAfterClosing;

        /// <summary>
        /// Every item of the current checklist must be answered, and nothing may be sending.
        /// </summary>
        public bool CanNext => IsChecklist && !IsSending && Checklist.All(item => item.IsAnswered);
        public string CheckedSummary => $"확인한 항목 {Checklist.Count(x => x.IsAnswered)} / {Checklist.Count}개";

        /// <summary>
        /// Does nothing while already open or sending. Otherwise it clears the answers in both
        /// lists, not just the last problem's, so a reopened dialog starts blank.
        /// </summary>
        public void Open()
        {
            if (IsOpen || IsSending)
                return;
            StoreName = "";
            Note = "";
            foreach (var item in _loginItems.Concat(_printerItems))
            {
                item.SelectedComparison = null;
                item.SelectedBrowserSetup = null;
                item.IsChecked = false;
            }
            IsOpen = true;
            MoveTo(HelpStep.Category);
        }

        internal void OnWindowClosed() => IsOpen = false;

        private void MoveTo(HelpStep step)
        {
            _step = step;
            ErrorMessage = null;
            // An empty property name tells bindings that all properties changed, which covers
            // every step-derived value at once.
            OnPropertyChanged(string.Empty);
            // A command's can-execute state is not a property, so it needs its own notification.
            NextCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand]
        private void SelectProblem(HelpProblem problem)
        {
            if (!IsCategory || IsSending)
                return;
            _problem = problem;
            MoveTo(problem == HelpProblem.Other ? HelpStep.Request : HelpStep.Checklist);
        }

        [RelayCommand(CanExecute = nameof(CanNext))]
        private void Next()
        {
            // Checked again because the command can be invoked without the UI's CanExecute gate.
            if (CanNext)
                MoveTo(HelpStep.Resolution);
        }

        [RelayCommand]
        private void Unresolved()
        {
            if (IsResolution && !IsSending)
                MoveTo(HelpStep.Request);
        }

        [RelayCommand]
        private void Resolved()
        {
            if (IsResolution && !IsSending)
                MoveTo(HelpStep.Resolved);
        }

        [RelayCommand]
        private void Back()
        {
            if (IsSending || !CanGoBack)
                return;
            // Resolution goes back to Checklist, and Request for Login or Printer goes back to
            // Resolution. Request for Other, and Checklist, go back to Category.
            if (_step == HelpStep.Resolution)
                MoveTo(HelpStep.Checklist);
            else if (_step == HelpStep.Request && _problem != HelpProblem.Other)
                MoveTo(HelpStep.Resolution);
            else
                MoveTo(HelpStep.Category);
        }

        [RelayCommand]
        private void Close()
        {
            if (IsSending)
                return;
            IsOpen = false;
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Example for a printer problem: the problem line, then four "[확인함]/[미확인] title" lines
        /// with the comparison choice after the third item, then a blank line and the trimmed note
        /// or a placeholder. For Other only the problem line and the note appear.
        /// </summary>
        public string BuildReportNote()
        {
            var sb = new StringBuilder().AppendLine($"문제 유형: {ProblemLabel}");
            if (_problem != HelpProblem.Other)
            {
                foreach (var item in Checklist)
                {
                    sb.AppendLine($"[{(item.IsChecked ? "확인함" : "미확인")}] {item.Title}");
                    if (item.RequiresBrowserSetup)
                        sb.AppendLine($"웹 브라우저 설정 결과: {item.SelectedBrowserSetup?.Label ?? "선택하지 않음"}");
                    if (item.RequiresPrinterComparison)
                        sb.AppendLine($"다른 프로그램 종료 후 출력 결과: {item.SelectedComparison?.Label ?? "선택하지 않음"}");
                }
            }
            sb.AppendLine()
              .AppendLine("문제 상황:")
              .AppendLine(string.IsNullOrWhiteSpace(Note) ? "(입력하지 않음)" : Note.Trim());
            return sb.ToString();
        }

        [RelayCommand]
        private async Task SubmitAsync()
        {
            // Drops calls when the dialog is closed, when the step is not Request, or while a send
            // is running.
            if (!IsOpen || !IsRequest || IsSending) return;
            if (RequiresStoreName && string.IsNullOrWhiteSpace(StoreName))
            {
                ErrorMessage = "매장명을 입력해주세요.";
                return;
            }

            var now = _utcNow();
            // The wait is strict. With a last send at 0 s, a send at 3 s is refused, but one at
            // exactly 5 s passes because 5 is not less than 5.
            if (_lastSendUtc is { } last && now - last < TimeSpan.FromSeconds(5))
            {
                ErrorMessage = "잠시 후 다시 보내주세요.";
                return;
            }
            _lastSendUtc = now;

            IsSending = true;
            ErrorMessage = null;
            try
            {
                // IsSending stays true across the await, so Close, Back and the other commands are
                // ignored until the send finishes.
                var result = await _send(StoreName.Trim(), BuildReportNote());
                if (result == LogReportResult.Success)
                {
                    MoveTo(HelpStep.Submitted);
                    return;
                }

                // Any result other than Success or NoLogs gets the connection message.
                ErrorMessage = result == LogReportResult.NoLogs
                    ? "보낼 진단 로그가 없어요. 잠시 후 다시 시도해주세요."
                    : "전송하지 못했어요. 인터넷 연결을 확인한 뒤 다시 시도해주세요.";
            }
            catch (Exception ex)
            {
                // An exception is logged and shown as a retry message instead of escaping the
                // command. The finally block still clears IsSending.
                AppLogger.Error("HelpRequest", "도움요청 전송 실패", ex);
                ErrorMessage = "전송하지 못했어요. 잠시 후 다시 시도해주세요.";
            }
            finally
            {
                IsSending = false;
            }
        }
    }
}
