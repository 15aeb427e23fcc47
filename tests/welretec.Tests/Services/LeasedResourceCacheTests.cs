/*
 * Checks the leased cache using a fetch function that counts its calls and a resource that records
 * whether it was disposed. Two requests for one key made while its fetch is unfinished share that
 * one fetch and its value. When capacity is exceeded, only entries with no live lease are
 * disposed.
 */
using welretec.Services;

namespace welretec.Tests.Services;

public class LeasedResourceCacheTests
{
    private sealed class Resource : IDisposable
    {
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task Concurrent_requests_for_one_key_share_one_fetch()
    {
        var fetches = 0;
        // The fetch returns this pending task, so both acquires are in flight before any value
        // exists, and RunContinuationsAsynchronously keeps SetResult from running their
        // continuations inline.
        var gate = new TaskCompletionSource<Resource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cache = new LeasedResourceCache<Resource>(_ =>
        {
            Interlocked.Increment(ref fetches);
            return gate.Task;
        }, 8, 2);

        var first = cache.AcquireAsync("a");
        var second = cache.AcquireAsync("a");
        gate.SetResult(new Resource());
        using var a = await first;
        using var b = await second;

        Assert.Equal(1, fetches);
        Assert.Same(a!.Value, b!.Value);
    }

    [Fact]
    public async Task Over_capacity_only_unleased_entries_are_evicted_and_disposed()
    {
        // Capacity 1: acquiring "returned" while "held" is leased goes over capacity, but nothing
        // is disposed until the lease on "returned" ends, and then only that unleased entry is
        // disposed.
        var cache = new LeasedResourceCache<Resource>(_ => Task.FromResult<Resource?>(new Resource()), 1, 2);

        using var held = await cache.AcquireAsync("held");
        var returned = await cache.AcquireAsync("returned");
        var returnedValue = returned!.Value;
        Assert.False(returnedValue.Disposed);

        returned.Dispose();

        Assert.True(returnedValue.Disposed);
        Assert.False(held!.Value.Disposed);
    }
}
