namespace welretec.Services.Update;

/// <summary>
/// 업데이트 권고 수준. <see cref="UpdatePolicy.Evaluate"/> 가 정하고 AppUpdateViewModel 이 배너로 보여 준다.
/// </summary>
public enum UpdateLevel
{
    None,
    Recommended,
    Mandatory
}

/// <summary>
/// <see cref="UpdateService.CheckAndApplyAsync"/> 한 주기의 결과. 주기는 throw 하지 않고 이 값으로 끝난다.
/// </summary>
public enum UpdateCycleOutcome
{
    /// <summary>다른 주기가 진행 중이라 건너뜀.</summary>
    Busy,
    /// <summary>Velopack 설치본이 아님(개발 실행) — 네트워크 호출 없이 끝남.</summary>
    NotInstalled,
    /// <summary>새 버전 없음.</summary>
    NoUpdate,
    /// <summary>이번 세션에 이미 받아 둔 버전.</summary>
    AlreadyHandled,
    /// <summary>새 버전을 받아 다음 실행에 적용되도록 준비함.</summary>
    Downloaded,
    /// <summary>적용·재시작을 시도했지만 프로세스가 살아남아 다음 실행으로 미뤄짐.</summary>
    Deferred,
    /// <summary>확인·다운로드 중 예외.</summary>
    Failed
}
