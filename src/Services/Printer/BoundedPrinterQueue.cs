namespace welretec.Services.Printer;

/// <summary>
/// 프린터 입출력을 한 번에 하나씩 돌리는 줄. 실행 중인 작업을 포함해 <c>maxPending</c>개까지만 세운다.
/// <see cref="TryEnterAsync"/>가 null 을 돌려주면 받지 못한 것이다(줄이 꽉 찼거나 대기 시한이 지났다).
/// </summary>
public sealed class BoundedPrinterQueue
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly int _maxPending;
    private readonly TimeSpan? _defaultWait;
    private int _pending;

    /// <param name="maxPending">실행 중인 작업을 포함해 줄에 설 수 있는 작업 수.</param>
    /// <param name="defaultWait">TryEnterAsync 에 시한을 주지 않을 때의 대기 시한. null 이면 차례가 올 때까지 기다린다.</param>
    public BoundedPrinterQueue(int maxPending, TimeSpan? defaultWait)
    {
        _maxPending = maxPending;
        _defaultWait = defaultWait;
    }

    /// <summary>
    /// 차례가 오면 입장권을 돌려준다. 입장권을 Dispose 하면 다음 작업의 차례가 된다.
    /// 줄이 꽉 찼거나 <paramref name="wait"/> 안에 차례가 오지 않으면 null 이다. 취소는 예외로 올린다.
    /// </summary>
    public async Task<IDisposable?> TryEnterAsync(CancellationToken ct, TimeSpan? wait)
    {
        if (Interlocked.Increment(ref _pending) > _maxPending)
        {
            Interlocked.Decrement(ref _pending);
            return null;
        }
        var entered = false;
        try
        {
            entered = await _gate.WaitAsync(wait ?? _defaultWait ?? Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false);
            return entered ? new Admission(this) : null;
        }
        finally
        {
            if (!entered) Interlocked.Decrement(ref _pending);
        }
    }

    /// <summary>두 번 Dispose 해도 한 번만 차례를 넘긴다.</summary>
    private sealed class Admission(BoundedPrinterQueue queue) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Interlocked.Decrement(ref queue._pending);
            queue._gate.Release();
        }
    }
}
