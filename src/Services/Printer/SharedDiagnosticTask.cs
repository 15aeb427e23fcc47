namespace welretec.Services.Printer;

/// <summary>
/// 느린 진단 수집을 호출자끼리 공유한다: 진행 중이면 같은 Task, 끝났으면 새로 실행한다.
/// 수집은 스레드 풀에서 돌아 호출자를 막지 않는다.
/// </summary>
public sealed class SharedDiagnosticTask<T>
{
    private readonly Func<Task<T>> _run;
    private readonly object _gate = new();
    private Task<T>? _current;

    public SharedDiagnosticTask(Func<Task<T>> run) => _run = run;

    public Task<T> GetAsync()
    {
        lock (_gate)
        {
            if (_current is { IsCompleted: false }) return _current;
            return _current = Task.Run(_run);
        }
    }
}
