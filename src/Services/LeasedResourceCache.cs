using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services;

/// <summary>
/// 키별로 한 번만 가져와 여러 사용처가 나눠 쓰는 캐시. 같은 키의 동시 요청은 하나의 조회를 공유하고,
/// 사용처는 <see cref="Lease"/> 를 받아 다 쓰면 Dispose 로 돌려준다. 용량을 넘으면 빌려 간 곳이 없는
/// 항목만 오래 안 쓴 순서로 내보내며 그 값을 Dispose 한다.
/// </summary>
public sealed class LeasedResourceCache<T> where T : class, IDisposable
{
    private readonly Func<string, Task<T?>> _fetch;
    private readonly int _capacity;
    private readonly SemaphoreSlim _fetchSlots;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new();
    private long _clock;

    /// <param name="fetch">키의 값을 가져온다. 못 가져오면 null(캐시에 남기지 않는다).</param>
    /// <param name="capacity">보관할 항목 수. 빌려 간 항목은 이 수를 넘어도 남는다.</param>
    /// <param name="maxConcurrentFetches">동시에 진행하는 조회 수.</param>
    public LeasedResourceCache(Func<string, Task<T?>> fetch, int capacity, int maxConcurrentFetches)
    {
        _fetch = fetch;
        _capacity = capacity;
        _fetchSlots = new SemaphoreSlim(maxConcurrentFetches, maxConcurrentFetches);
    }

    /// <summary>
    /// 키의 값을 빌린다. 조회 결과가 null 이면 null. <paramref name="ct"/> 가 취소되면
    /// OperationCanceledException 을 던지되, 진행 중인 조회는 다른 요청을 위해 계속된다.
    /// </summary>
    public async Task<Lease?> AcquireAsync(string key, CancellationToken ct = default)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out entry!))
            {
                entry = new Entry(key, Task.Run(() => FetchAsync(key)));
                _entries.Add(key, entry);
            }
            // A pending request holds the entry like a lease, so it is never evicted under a waiter.
            entry.Holders++;
        }

        T? value;
        try
        {
            value = await entry.Fetch.WaitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            lock (_gate)
            {
                entry.Holders--;
                // A failed fetch is dropped so the next request tries again.
                if (entry.Fetch.IsFaulted || entry.Fetch.IsCanceled) Remove(entry);
                Trim();
            }
            throw;
        }

        lock (_gate)
        {
            if (value == null)
            {
                entry.Holders--;
                Remove(entry);
                return null;
            }
            entry.LastUsed = ++_clock;
            Trim();
            return new Lease(value, () => Return(entry));
        }
    }

    private async Task<T?> FetchAsync(string key)
    {
        await _fetchSlots.WaitAsync().ConfigureAwait(false);
        try
        {
            return await _fetch(key).ConfigureAwait(false);
        }
        finally
        {
            _fetchSlots.Release();
        }
    }

    private void Return(Entry entry)
    {
        lock (_gate)
        {
            entry.Holders--;
            entry.LastUsed = ++_clock;
            Trim();
        }
    }

    private void Remove(Entry entry)
    {
        if (_entries.TryGetValue(entry.Key, out var current) && current == entry)
            _entries.Remove(entry.Key);
    }

    // Evicts least-recently-used entries that nobody holds and whose value has arrived.
    private void Trim()
    {
        while (_entries.Count > _capacity)
        {
            Entry? oldest = null;
            foreach (var e in _entries.Values)
            {
                if (e.Holders > 0 || !e.Fetch.IsCompletedSuccessfully) continue;
                if (oldest == null || e.LastUsed < oldest.LastUsed) oldest = e;
            }
            if (oldest == null) return;
            _entries.Remove(oldest.Key);
            oldest.Fetch.Result?.Dispose();
        }
    }

    private sealed class Entry
    {
        public Entry(string key, Task<T?> fetch)
        {
            Key = key;
            Fetch = fetch;
        }

        public string Key { get; }
        public Task<T?> Fetch { get; }
        public int Holders;
        public long LastUsed;
    }

    /// <summary>빌린 값. Dispose 하면 캐시로 돌아가고, 그 뒤에는 값을 쓰지 않는다.</summary>
    public sealed class Lease : IDisposable
    {
        private readonly Action _return;
        private int _disposed;

        internal Lease(T value, Action @return)
        {
            Value = value;
            _return = @return;
        }

        public T Value { get; }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) _return();
        }
    }
}
