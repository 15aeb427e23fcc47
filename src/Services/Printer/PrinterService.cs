/*
 * Sends order forms and receipts to every printer slot configured for that print type, runs
 * one-off test prints on a single printer, and checks whether any user-confirmed printer can be
 * opened. All three paths must first get an admission from the one shared bounded queue, and they
 * release it in a finally block. Transports come from an injectable factory and run on a worker
 * thread. Print and test results are turned into telemetry events. PrinterSpoolerPresence
 * separately checks whether a USB printer name is absent from the Windows printer list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using welretec.Models;
using welretec.Services.Telemetry;

namespace welretec.Services.Printer;

public partial class PrinterService
{
    /// <summary>
    /// Also acts as a sentinel. When the queue refuses admission, this exact string is stored in
    /// Error, and BuildTestPrintTelemetry compares Error with it to suppress telemetry. No other
    /// error text may equal it.
    /// </summary>
    private const string QueueUnavailable = "인쇄 대기가 길어 작업을 시작하지 못했어요. 프린터 연결을 확인한 뒤 주문 관리에서 다시 출력해 주세요.";

    /// <summary>Test output larger than this is written in chunks of at most this many bytes.</summary>
    internal const int TestWriteChunkBytes = 2048;

    /// <summary>
    /// CloseTruncatedLogoDownloadAsync places this after the NUL padding, and its Length is part of
    /// the padding buffer's size.
    /// </summary>
    internal static readonly byte[] LeftMarginReset = { 29, 76, 0, 0 };
    /// <summary>
    /// OpenRetryBackoffFor picks one of these delay lists: two delays for ordinary ports, one for
    /// Bluetooth serial ports, none for network. ShouldSkipRetry tells them apart with
    /// ReferenceEquals, so each must stay a distinct, unshared instance.
    /// </summary>
    private static readonly int[] OpenRetryBackoffMs = { 150, 400 };
    private static readonly int[] BluetoothOpenRetryBackoffMs = { 2000 };
    private static readonly int[] NoRetry = Array.Empty<int>();

    /// <summary>
    /// PrinterSettings is read anew on each call. The SlotIndex values in results are positions in
    /// that list.
    /// </summary>
    private readonly AppSettingsService _settings;
    private readonly Func<PrinterSettings, IPrinterTransport> _createTransport;
    private readonly Func<PrinterSettings, bool> _isBluetoothPort;
    /// <summary>
    /// One queue is shared by PrintTestCoreAsync, IsAnyActivePrinterReachableAsync and
    /// PrintToActivePrintersAsync, so these calls compete for admission.
    /// </summary>
    private readonly BoundedPrinterQueue _queue = new BoundedPrinterQueue(64, null);

    /// <summary>
    /// An init-only hook that replaces how test pages are built. By default it builds them for the
    /// target's paper width.
    /// </summary>
    internal Func<int, ReceiptFormatter.TestPages> TestPagesFactory { private get; init; } =
        paperWidthMm => ReceiptFormatter.BuildTestPages(paperWidthMm);

    /// <summary>
    /// Both delegates are optional. When one is null, the static default is used instead.
    /// </summary>
    public PrinterService(
        AppSettingsService settings,
        Func<PrinterSettings, IPrinterTransport>? transportFactory = null,
        Func<PrinterSettings, bool>? isBluetoothPort = null)
    {
        _settings = settings;
        _createTransport = transportFactory ?? PrinterTransportFactory.Create;
        _isBluetoothPort = isBluetoothPort ?? DefaultIsBluetoothPort;
    }

    /// <summary>
    /// Returns true when the slot is flagged as Bluetooth. Otherwise it looks up the port name in
    /// the friendly-name map and asks the detector. A name missing from the map yields false.
    /// </summary>
    internal static bool DefaultIsBluetoothPort(PrinterSettings slot)
    {
        if (slot.IsBluetooth)
        {
            return true;
        }
        return ComPortNames.PeekFriendlyNames().TryGetValue(slot.Name, out var friendlyName)
            && BluetoothComPortDetector.IsBluetooth(friendlyName);
    }

    /// <summary>
    /// manualOnDemand fallback: if no active, named slot has order-form printing on, every active,
    /// named slot prints instead. Example: two active slots, both with ActiveOrderFormPrint false,
    /// and manualOnDemand true, so both print. For telemetry, HasTypeEnabledSlot is computed again
    /// from the real flags, so the fallback does not count as configured auto-print.
    /// </summary>
    public async Task<PrintResult> PrintOrderFormAsync(Order order, bool isReprint = false, bool manualOnDemand = false, CancellationToken ct = default)
    {
        var fallbackToAllActive = manualOnDemand && !HasTypeEnabledSlot(s => s.ActiveOrderFormPrint);
        var result = await PrintToActivePrintersAsync(
            slot => fallbackToAllActive || slot.ActiveOrderFormPrint,
            slot => slot.CountOrderFormPrint,
            slot => ReceiptFormatter.BuildOrderForm(order, isReprint, PaperWidth.ColumnsFor(slot.PaperWidthMm)),
            ct);
        ReportPrintTelemetry(result, "orderForm", isReprint, HasTypeEnabledSlot(s => s.ActiveOrderFormPrint));
        return result;
    }

    /// <summary>
    /// Works the same way as PrintOrderFormAsync. The receipt body is built per slot, using that
    /// slot's ActiveIngredientPrint and paper-width columns, so two slots can get different bytes.
    /// </summary>
    public async Task<PrintResult> PrintOrderReceiptAsync(Order order, bool isReprint = false, bool manualOnDemand = false, CancellationToken ct = default)
    {
        var fallbackToAllActive = manualOnDemand && !HasTypeEnabledSlot(s => s.ActiveReceiptPrint);
        var result = await PrintToActivePrintersAsync(
            slot => fallbackToAllActive || slot.ActiveReceiptPrint,
            slot => slot.CountReceiptPrint,
            slot => ReceiptFormatter.BuildOrderReceipt(order, slot.ActiveIngredientPrint, isReprint, PaperWidth.ColumnsFor(slot.PaperWidthMm)),
            ct);
        ReportPrintTelemetry(result, "receipt", isReprint, HasTypeEnabledSlot(s => s.ActiveReceiptPrint));
        return result;
    }

    /// <summary>
    /// Does nothing when the result reports no active printers. Only the first failed slot's
    /// details are sent, with the message cut to 200 characters. Example: three slots where the
    /// second fails with a 350-character error give slot=1, a 200-character errorMessage,
    /// failedSlots=1, totalSlots=3 and PRINT_FAIL. PRINT_RETRY reuses the same data.
    /// </summary>
    private static void ReportPrintTelemetry(PrintResult result, string kind, bool isReprint, bool autoPrintConfigured)
    {
        if (result.NoActivePrinters)
        {
            return;
        }

        var firstFailure = result.Slots.FirstOrDefault(s => !s.Success);
        var error = firstFailure?.Error;
        var data = new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["isReprint"] = isReprint,
        };
        data["slot"] = firstFailure?.SlotIndex;
        data["baudRate"] = firstFailure?.BaudRate;
        data["errorMessage"] = error != null && error.Length > 200 ? error.Substring(0, 200) : error;
        data["failedSlots"] = result.Slots.Count(s => !s.Success);
        data["totalSlots"] = result.Slots.Count;

        PosTelemetry.Report(result.AllSucceeded ? "PRINT_OK" : "PRINT_FAIL", data, null);
        if (isReprint && autoPrintConfigured)
        {
            PosTelemetry.Report("PRINT_RETRY", data, null);
        }
    }

    private bool HasTypeEnabledSlot(Func<PrinterSettings, bool> typeSelector)
    {
        // Uses the same active and non-blank-name filter that PrintToActivePrintersAsync uses to
        // choose slots.
        return _settings.PrinterSettings.Any(s => s.Active && !string.IsNullOrWhiteSpace(s.Name) && typeSelector(s));
    }

    /// <summary>
    /// Returns null for a queue refusal, so nothing is reported. Any target that is neither serial
    /// nor network is labelled "usb". The error message is cut to 200 characters, as in
    /// ReportPrintTelemetry.
    /// </summary>
    internal static (string Event, Dictionary<string, object?> Data)? BuildTestPrintTelemetry(PrintSlotResult result, PrinterSettings target, string source)
    {
        if (!result.Success && result.Error == QueueUnavailable)
        {
            return null;
        }

        var transport = PrinterTransportFactory.IsSerial(target) ? "serial"
            : PrinterTransportFactory.IsNetwork(target) ? "network"
            : "usb";
        var error = result.Error;
        var data = new Dictionary<string, object?>
        {
            ["port"] = target.Name,
            ["transport"] = transport,
            ["baudRate"] = result.BaudRate,
            ["kind"] = "test",
            ["source"] = source,
        };
        data["errorMessage"] = error != null && error.Length > 200 ? error.Substring(0, 200) : error;
        data["failureLabel"] = result.FailureLabel;
        data["logo"] = result.LogoWrite;
        return (result.Success ? "PRINT_TEST_OK" : "PRINT_TEST_FAIL", data);
    }

    /// <summary>
    /// Runs the test print, then reports telemetry unless BuildTestPrintTelemetry suppressed it.
    /// </summary>
    public async Task<PrintSlotResult> PrintTestAsync(PrinterSettings target, CancellationToken ct = default, string source = "settings")
    {
        var result = await PrintTestCoreAsync(target, ct);
        var telemetry = BuildTestPrintTelemetry(result, target, source);
        if (telemetry is { } evt)
        {
            PosTelemetry.Report(evt.Event, evt.Data, null);
        }
        return result;
    }

    /// <summary>
    /// The pages are built before waiting for admission. SlotIndex -1 marks a test that is not tied
    /// to a settings slot. The open is tried once, with no retry list. Job transports get the
    /// joined pages in one write. Other transports get the text and then the logo as separate
    /// chunked writes, so a logo failure still leaves the text printed.
    /// </summary>
    private async Task<PrintSlotResult> PrintTestCoreAsync(PrinterSettings target, CancellationToken ct)
    {
        var pages = TestPagesFactory(target.PaperWidthMm);
        var admission = await _queue.TryEnterAsync(ct, null);
        try
        {
            if (admission == null)
            {
                // A refusal returns the sentinel error, which later suppresses telemetry.
                return new PrintSlotResult { SlotIndex = -1, Error = QueueUnavailable };
            }

            return await Task.Run(async () =>
            {
                var result = new PrintSlotResult
                {
                    SlotIndex = -1,
                    BaudRate = PrinterTransportFactory.IsSerial(target) ? target.BaudRate : null,
                };
                try
                {
                    // The transport is disposed when the worker lambda ends, after the logo write
                    // or its padding.
                    using var transport = _createTransport(target);
                    try
                    {
                        await transport.OpenAsync(ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // The failure is classified so that FailureLabel reaches telemetry. Serial
                        // targets also log diagnostics, given every configured slot.
                        var failure = SerialPortOpenFailureClassifier.Classify(ex);
                        result.Success = false;
                        result.Error = ex.Message;
                        result.FailureLabel = failure.Label;
                        if (PrinterTransportFactory.IsSerial(target))
                        {
                            await SerialPortFailureDiagnostics.LogFinalOpenFailureAsync(
                                target.Name, _settings.PrinterSettings.ToArray(), _ => true, failure,
                                "test-print-open-failed(single attempt)");
                        }
                        return result;
                    }

                    // If the transport reports the baud rate it actually opened at, that rate
                    // replaces the configured one in the result.
                    if (transport is IPrinterBaudAwareTransport baudAware && baudAware.OpenedBaudRate is int openedBaud)
                    {
                        result.BaudRate = openedBaud;
                    }

                    try
                    {
                        // Job transports take the whole joined page set in one write. They have no
                        // chunking and no logo padding recovery.
                        if (transport is IJobPrinterTransport)
                        {
                            await transport.WriteAsync(pages.Joined, ct);
                            result.Success = true;
                            result.LogoWrite = pages.Logo == null ? PrintSlotResult.LogoNone : PrintSlotResult.LogoSent;
                            return result;
                        }
                        // If the text write fails, the probe outcome is only logged, the result
                        // stays a failure and the logo is never sent.
                        await WriteInChunksAsync(transport, pages.Text, ct);
                        result.Success = true;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        result.Success = false;
                        result.Error = ex.Message;
                        await LogProbeAfterTestWriteFailureAsync(transport, target, ct);
                        return result;
                    }

                    if (pages.Logo == null)
                    {
                        result.LogoWrite = PrintSlotResult.LogoNone;
                        return result;
                    }

                    // Counts the bytes of completed chunks, so Logo.Length - logoSent is what the
                    // printer is still waiting for. Example: a 5000-byte logo is sent as 2048,
                    // 2048 and 904 bytes. If the third write throws, logoSent is 4096 and 904
                    // bytes are padded.
                    var logoSent = 0;
                    try
                    {
                        await WriteInChunksAsync(transport, pages.Logo, ct, written => logoSent += written);
                        result.LogoWrite = PrintSlotResult.LogoSent;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn("Printer", $"테스트 출력 그림 장 전송 실패(글자 장은 전송됨, {logoSent}/{pages.Logo.Length}B) — {target.Type}:{target.Name}@{target.BaudRate}: {ex.Message}");
                        // LogoWrite records whether the padding got through. Success stays true
                        // because the text page was sent.
                        result.LogoWrite = await CloseTruncatedLogoDownloadAsync(transport, pages.Logo.Length - logoSent, target, ct);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Errors raised before or outside the inner handlers, such as transport
                    // creation, are recorded here. An Error set earlier is kept.
                    if (result.Error == null)
                    {
                        result.Success = false;
                        result.Error = ex.Message;
                    }
                }
                return result;
            }, ct);
        }
        finally
        {
            // Runs on refusal, success and cancellation alike. The null check covers a refused
            // admission.
            admission?.Dispose();
        }
    }

    /// <summary>
    /// Data of up to 2048 bytes, including an empty array, goes out in a single write. Longer data
    /// is copied into fresh chunk arrays, for example 5000 bytes as 2048, 2048 and 904. onWritten
    /// runs only after a write completes, so its total covers confirmed writes only.
    /// </summary>
    private static async Task WriteInChunksAsync(IPrinterTransport transport, byte[] data, CancellationToken ct, Action<int>? onWritten = null)
    {
        if (data.Length <= TestWriteChunkBytes)
        {
            await transport.WriteAsync(data, ct);
            onWritten?.Invoke(data.Length);
            return;
        }

        for (var offset = 0; offset < data.Length; offset += TestWriteChunkBytes)
        {
            var len = Math.Min(TestWriteChunkBytes, data.Length - offset);
            var chunk = new byte[len];
            Buffer.BlockCopy(data, offset, chunk, 0, len);
            await transport.WriteAsync(chunk, ct);
            onWritten?.Invoke(len);
        }
    }

    /// <summary>Pads an interrupted logo download with NUL bytes followed by a left-margin reset.</summary>
    private static async Task<string> CloseTruncatedLogoDownloadAsync(IPrinterTransport transport, int remaining, PrinterSettings target, CancellationToken ct)
    {
        try
        {
            // The new array is zero-filled, so the first remaining bytes are NULs and the reset
            // fills the last four. Example: remaining 904 gives a 908-byte buffer. Even when the
            // padding succeeds, the logo is reported as failed.
            var padding = new byte[remaining + LeftMarginReset.Length];
            Buffer.BlockCopy(LeftMarginReset, 0, padding, remaining, LeftMarginReset.Length);
            await WriteInChunksAsync(transport, padding, ct);
            return PrintSlotResult.LogoFailed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Printer", $"테스트 출력 그림 장 NUL 패딩 실패 — 프린터가 이미지 다운로드 대기일 수 있음, 다음 출력 앞부분 유실 가능 ({target.Type}:{target.Name}@{target.BaudRate}): {ex.Message}");
            // The padding write itself failed, so the printer may still be waiting for logo data.
            return PrintSlotResult.LogoFailedUnflushed;
        }
    }

    /// <summary>
    /// Diagnostic only. Every exception, cancellation included, is caught and logged, and the test
    /// result is not changed.
    /// </summary>
    private static async Task LogProbeAfterTestWriteFailureAsync(IPrinterTransport transport, PrinterSettings target, CancellationToken ct)
    {
        try
        {
            var reachable = await transport.ProbeReachableAsync(ct);
            var label = $"{target.Type}:{target.Name}@{target.BaudRate}";
            if (reachable)
            {
                AppLogger.Info("Printer", "Test write failed, but diagnostic probe response was observed (" + label + ")");
                return;
            }
            AppLogger.Warn("Printer", "Test write failed and diagnostic probe response was not observed (" + label + ")");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Printer", $"Test write failed and diagnostic probe also failed ({target.Type}:{target.Name}@{target.BaudRate}): {ex.Message}");
        }
    }

    /// <summary>
    /// Waits at most three seconds for admission and returns false on refusal or cancellation. Only
    /// active, named slots with UserConfirmedPrinting are tried, one at a time, stopping at the
    /// first that opens.
    /// </summary>
    public async Task<bool> IsAnyActivePrinterReachableAsync(CancellationToken ct = default)
    {
        var admission = await _queue.TryEnterAsync(ct, TimeSpan.FromSeconds(3));
        try
        {
            if (admission == null)
            {
                return false;
            }
            foreach (var slot in _settings.PrinterSettings)
            {
                if (ct.IsCancellationRequested)
                {
                    return false;
                }
                if (slot.Active && !string.IsNullOrWhiteSpace(slot.Name) && slot.UserConfirmedPrinting)
                {
                    if (await OpenSlotAsync(slot, ct))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        finally
        {
            admission?.Dispose();
        }
    }

    /// <summary>
    /// Opens and at once disposes a transport. Any exception raised while opening is logged and
    /// turned into false.
    /// </summary>
    private Task<bool> OpenSlotAsync(PrinterSettings slot, CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            try
            {
                using var transport = _createTransport(slot);
                await transport.OpenAsync(ct);
                AppLogger.Info("Printer", "Auto-accept printer check: slot '" + slot.Name + "' opened (user-confirmed printing on)");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Info("Printer", "Auto-accept printer check: slot '" + slot.Name + "' open failed (user-confirmed printing on): " + ex.Message);
            }
            return false;
        }, ct);
    }

    private async Task<PrintResult> PrintToActivePrintersAsync(
        Func<PrinterSettings, bool> activeSelector,
        Func<PrinterSettings, int> copyCountSelector,
        Func<PrinterSettings, byte[]> dataBuilder,
        CancellationToken ct)
    {
        var result = new PrintResult();
        var slots = _settings.PrinterSettings;
        // If no slot qualifies, the method returns an empty result without waiting for the queue.
        if (!slots.Any(slot => slot.Active && !string.IsNullOrWhiteSpace(slot.Name) && activeSelector(slot)))
        {
            return result;
        }

        var admission = await _queue.TryEnterAsync(ct, null);
        try
        {
            if (admission == null)
            {
                // On refusal, every qualifying slot gets a failure entry with its settings index
                // and the sentinel error.
                for (var i = 0; i < slots.Count; i++)
                {
                    if (slots[i].Active && !string.IsNullOrWhiteSpace(slots[i].Name) && activeSelector(slots[i]))
                    {
                        result.Slots.Add(new PrintSlotResult { SlotIndex = i, Error = QueueUnavailable });
                    }
                }
                AppLogger.Error("Printer", QueueUnavailable, null);
                return result;
            }

            await Task.Run(async () =>
            {
                // Slots print one after another. One slot's failure does not stop the rest.
                // Skipped slots add no entry, so result indices can have gaps.
                for (var i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    if (!slot.Active)
                    {
                        AppLogger.Info("Printer", $"Slot {i} skipped: Active=false");
                        continue;
                    }
                    if (!activeSelector(slot))
                    {
                        AppLogger.Info("Printer", $"Slot {i} skipped: this print type disabled for slot");
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(slot.Name))
                    {
                        AppLogger.Info("Printer", $"Slot {i} skipped: empty Name");
                        continue;
                    }

                    // A copy count of zero or less is treated as 1. The bytes are built once per
                    // slot and reused for every copy.
                    var copies = Math.Max(1, copyCountSelector(slot));
                    var data = dataBuilder(slot);
                    var slotResult = new PrintSlotResult { SlotIndex = i };
                    AppLogger.Info("Printer", $"Slot {i} ({slot.Type}:{slot.Name}) printing {copies} copy/copies");
                    try
                    {
                        // Network slots get one send carrying the whole copy count. Other slots
                        // get one send per copy. A cancellation thrown here is caught below and
                        // recorded as that slot's failure.
                        if (PrinterTransportFactory.IsNetwork(slot))
                        {
                            ct.ThrowIfCancellationRequested();
                            await SendOnceAsync(slot, data, activeSelector, ct, copies);
                        }
                        else
                        {
                            for (var copy = 0; copy < copies; copy++)
                            {
                                ct.ThrowIfCancellationRequested();
                                await SendOnceAsync(slot, data, activeSelector, ct, 1);
                            }
                        }
                        slotResult.Success = true;
                    }
                    catch (Exception ex)
                    {
                        slotResult.Success = false;
                        slotResult.Error = ex.Message;
                        AppLogger.Error("Printer", $"Slot {i} ({slot.Type}:{slot.Name}) failed: {ex}", null);
                    }
                    result.Slots.Add(slotResult);
                }
            }, ct);
            return result;
        }
        finally
        {
            admission?.Dispose();
        }
    }

    /// <summary>
    /// Network slots never retry. Serial ports detected as Bluetooth get the single-delay list.
    /// Everything else, including a lookup that throws, gets the default list.
    /// </summary>
    internal static IReadOnlyList<int> OpenRetryBackoffFor(PrinterSettings slot, Func<PrinterSettings, bool> isBluetoothPort)
    {
        try
        {
            if (PrinterTransportFactory.IsNetwork(slot))
            {
                return NoRetry;
            }
            if (PrinterTransportFactory.IsSerial(slot) && isBluetoothPort(slot))
            {
                return BluetoothOpenRetryBackoffMs;
            }
            return OpenRetryBackoffMs;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Printer", $"Open retry policy lookup failed ({slot.Type}:{slot.Name}); using default: {ex.Message}");
            return OpenRetryBackoffMs;
        }
    }

    private static bool ShouldSkipRetry(IReadOnlyList<int> backoff, SerialPortOpenFailureInfo failure)
    {
        // True only when the Bluetooth list is in effect and the failure was classified as
        // device-not-found. This relies on reference identity with that array.
        return ReferenceEquals(backoff, BluetoothOpenRetryBackoffMs) && failure.Label == SerialPortOpenFailureClassifier.DeviceNotFoundLabel;
    }

    /// <summary>
    /// Example: outcome "failed" with attempts 1 and 2 gives "outcome=failed; attempts=[attempt1[…]
    /// | attempt2[…]]". A null or empty list gives attempts=[].
    /// </summary>
    private static string FormatOpenRetryResult(IReadOnlyList<(int Attempt, SerialPortOpenFailureInfo Failure)> failures, string outcome)
    {
        if (failures == null || failures.Count == 0)
        {
            return "outcome=" + outcome + "; attempts=[]";
        }
        var attempts = string.Join(" | ", failures.Select(item => $"attempt{item.Attempt}[{item.Failure.ToLogSummary(false)}]"));
        return $"outcome={outcome}; attempts=[{attempts}]";
    }
}

public static class PrinterSpoolerPresence
{
    public const string NotInstalledGuide = "Windows에 이 프린터가 설치되어 있는지 확인해주세요.\n제어판 > 장치 및 프린터 목록에 보이지 않는다면, 프린터 드라이버를 다시 설치한 뒤 다시 시도해주세요.";
    public const string NotInstalledShortMessage = "Windows에 프린터가 설치되어 있는지 확인해주세요 (제어판 > 장치 및 프린터).";

    /// <summary>
    /// Only a USB type with a non-blank name can count as missing. It is missing when no enumerated
    /// printer matches the name, ignoring case. An enumeration failure counts as not missing. The
    /// enumerate parameter can replace the Windows lookup.
    /// </summary>
    public static bool IsMissing(string printerType, string printerName, Func<List<DiscoveredPrinter>>? enumerate = null)
    {
        if (!string.Equals(printerType, PrinterTransportFactory.UsbType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return false;
        }
        try
        {
            var printers = (enumerate ?? WindowsPrinterEnumerator.EnumerateLocal)();
            return !printers.Any(p => string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }
}
