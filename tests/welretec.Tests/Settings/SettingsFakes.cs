using welretec.Models;
using welretec.Services;
using welretec.Services.Printer;
using welretec.ViewModels.Settings;

namespace welretec.Tests.Settings;

/// <summary>A PrinterService whose transports record what they are sent; nothing leaves the process.</summary>
internal sealed class FakePrinters
{
    private readonly List<(PrinterSettings Slot, List<byte[]> Writes)> _opened = new();

    /// <summary>Exception to throw from OpenAsync for a slot, or null to open.</summary>
    public Func<PrinterSettings, Exception?> FailOpen { get; set; } = _ => null;

    /// <summary>Each transport created, with a copy of the slot it was made for, in order.</summary>
    public List<(PrinterSettings Slot, List<byte[]> Writes)> Opened
    {
        get { lock (_opened) return _opened.ToList(); }
    }

    public PrinterService Service(AppSettingsService settings) => new(settings, slot =>
    {
        var transport = new Transport(FailOpen(slot));
        lock (_opened) _opened.Add((slot.Clone(), transport.Writes));
        return transport;
    }, _ => false);

    private sealed class Transport(Exception? openFailure) : IPrinterTransport
    {
        public List<byte[]> Writes { get; } = new();
        public Task OpenAsync(CancellationToken ct) => openFailure is null ? Task.CompletedTask : Task.FromException(openFailure);
        public Task WriteAsync(byte[] data, CancellationToken ct) { Writes.Add(data); return Task.CompletedTask; }
        public Task<bool> ProbeReachableAsync(CancellationToken ct) => Task.FromResult(false);
        public void Dispose() { }
    }
}

internal sealed class FakeScanner(params DiscoveredNetworkPrinter[] found) : INetworkPrinterScanner
{
    public Task<IReadOnlyList<DiscoveredNetworkPrinter>> ScanAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<DiscoveredNetworkPrinter>>(found);
}

/// <summary>
/// Waits for the wizard's fire-and-forget work, which runs on other threads here (there is no UI
/// thread): each wait ends on the last thing that work sets.
/// </summary>
internal static class Wait
{
    /// <summary>Polls until the condition holds, failing after 5 s.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 5000; waited += 10) await Task.Delay(10);
        Assert.True(condition(), "condition not reached within 5 s");
    }

    /// <summary>Ends when the network scan finishes; the device list no longer changes after that.</summary>
    public static Task NetworkScanEnd(PrinterWizardViewModel wizard)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        wizard.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(wizard.IsNetworkScanning) && !wizard.IsNetworkScanning) done.TrySetResult();
        };
        return done.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>Ends when the test print has settled: sent and asking the user, or failed with its guide.</summary>
    public static Task TestPrintSettled(PrinterWizardViewModel wizard)
        => Until(() => wizard.TestState == TestPrintState.AskUser || wizard.ErrorGuide.Length > 0);
}
