namespace welretec.ViewModels.Help;

/// <summary>도움요청 창의 화면 단계. 처음 값(Category)이 기본값이라 새 창은 문제 선택부터 시작한다.</summary>
public enum HelpStep
{
    /// <summary>1단계 — 문제 유형 선택.</summary>
    Category,
    /// <summary>2단계 — 환경 체크리스트.</summary>
    Checklist,
    /// <summary>2단계 — 문제가 해결됐는지 묻는 화면.</summary>
    Resolution,
    /// <summary>3단계 — 매장명·문제 상황 입력 후 전송.</summary>
    Request,
    /// <summary>끝 — "해결됐어요"를 누름.</summary>
    Resolved,
    /// <summary>끝 — 도움요청을 보냄.</summary>
    Submitted
}

/// <summary>문제 선택 카드 세 가지.</summary>
public enum HelpProblem
{
    /// <summary>로그인이 안돼요 — 체크리스트 3항목.</summary>
    Login,
    /// <summary>프린터 연결에 문제가 있어요 — 체크리스트 4항목.</summary>
    Printer,
    /// <summary>그 외 다른 문제가 있어요 — 체크리스트 없이 바로 문의 작성.</summary>
    Other
}

/// <summary>기본 웹 브라우저 설정 항목의 답.</summary>
public enum BrowserSetupResult
{
    /// <summary>설정했어요.</summary>
    Configured,
    /// <summary>설정하지 못했어요.</summary>
    UnableToConfigure
}

/// <summary>다른 프로그램 종료 전후 출력 비교 항목의 답.</summary>
public enum PrinterComparisonResult
{
    /// <summary>다른 프로그램을 종료하니 나와요.</summary>
    PrintsAfterClosing,
    /// <summary>다른 프로그램을 종료해도 안 나와요.</summary>
    StillNotPrinting,
    /// <summary>확인하지 못했어요.</summary>
    NotChecked
}
