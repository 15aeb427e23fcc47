namespace welretec.ViewModels.Settings;

/// <summary>테스트 출력 진단 단계(포트 찾기·연결·보내기) 하나의 상태.</summary>
public enum DiagnoseStatus
{
    /// <summary>아직 시작하지 않음.</summary>
    Pending = 0,
    /// <summary>진행 중.</summary>
    Active,
    /// <summary>완료.</summary>
    Success,
    /// <summary>실패.</summary>
    Fail
}

/// <summary>설정도우미 3단계(테스트 출력) 화면 상태.</summary>
public enum TestPrintState
{
    /// <summary>테스트 출력을 보내는 중.</summary>
    Diagnosing = 0,
    /// <summary>보냈음 — 영수증이 나왔는지 사용자에게 묻는 중.</summary>
    AskUser,
    /// <summary>사용자가 "안 나왔어요"를 누름.</summary>
    NoOutput,
    /// <summary>보내기 실패.</summary>
    Error
}
