/*
 * Plays both sides of the single-instance check in one process. The first ownership call succeeds
 * and starts a listener, a second call finds the lock held, and that second start's signal must
 * reach the listener within five seconds. Release in finally frees the lock again.
 */
using welretec.Services;

namespace welretec.Tests.Services;

public class SingleInstanceTests
{
    [Fact]
    public async Task A_second_start_is_refused_ownership_and_its_signal_activates_the_first()
    {
        SingleInstance.TryAcquireOwnership();
        try
        {
            Assert.True(SingleInstance.IsFirstInstance);
            var activated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            SingleInstance.StartListening(() => activated.TrySetResult());

            // The second start: the lock is held, so it only signals the first and would exit.
            SingleInstance.TryAcquireOwnership();
            Assert.False(SingleInstance.IsFirstInstance);
            SingleInstance.SignalRunningInstance();

            await activated.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            SingleInstance.Release();
        }
    }
}
