using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using welretec.Models;

namespace welretec.Services.Printer;

public partial class PrinterService
{
    /// <summary>
    /// 수락 직후의 로컬 폴백 출력(소켓·폴링이 모두 끊긴 때). <paramref name="applyAutoPrintSettings"/>가 false 면
    /// 수동 출력처럼 처리해, 주문서가 켜진 슬롯이 없어도 활성 슬롯 전체로 출력한다.
    /// <paramref name="markLog"/>는 남길 출력 기록이 없어 쓰지 않는다.
    /// </summary>
    public Task<PrintResult> PrintOrderFormAsync(Order order, bool markLog, bool applyAutoPrintSettings)
        => PrintOrderFormAsync(order, isReprint: false, manualOnDemand: !applyAutoPrintSettings);

    /// <summary>영수증 쪽 로컬 폴백 출력. 규칙은 주문서 쪽 오버로드와 같다.</summary>
    public Task<PrintResult> PrintOrderReceiptAsync(Order order, bool markLog, bool applyAutoPrintSettings)
        => PrintOrderReceiptAsync(order, isReprint: false, manualOnDemand: !applyAutoPrintSettings);

    /// <summary>
    /// 슬롯 하나에 한 번 연결해 <paramref name="data"/>를 <paramref name="copies"/>번 쓴다. 실패하면 예외를 던진다.
    /// 열기 실패는 <see cref="OpenRetryBackoffFor"/>의 간격으로 다시 시도하고, 마지막 실패는 시리얼 슬롯이면 진단 로그를 남긴다.
    /// </summary>
    private async Task SendOnceAsync(PrinterSettings slot, byte[] data, Func<PrinterSettings, bool> activeSelector, CancellationToken ct, int copies)
    {
        var backoff = OpenRetryBackoffFor(slot, _isBluetoothPort);
        var failures = new List<(int Attempt, SerialPortOpenFailureInfo Failure)>();
        for (var attempt = 1; ; attempt++)
        {
            using var transport = _createTransport(slot);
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
                var failure = SerialPortOpenFailureClassifier.Classify(ex);
                failures.Add((attempt, failure));
                if (attempt <= backoff.Count && !ShouldSkipRetry(backoff, failure))
                {
                    AppLogger.Warn("Printer", $"Open failed ({slot.Type}:{slot.Name}, attempt {attempt}); retrying in {backoff[attempt - 1]}ms: {ex.Message}");
                    await Task.Delay(backoff[attempt - 1], ct);
                    continue;
                }
                if (PrinterTransportFactory.IsSerial(slot))
                {
                    await SerialPortFailureDiagnostics.LogFinalOpenFailureAsync(
                        slot.Name, _settings.PrinterSettings.ToArray(), activeSelector, failure,
                        FormatOpenRetryResult(failures, "failed"));
                }
                throw;
            }

            for (var copy = 0; copy < copies; copy++)
            {
                await transport.WriteAsync(data, ct);
            }
            return;
        }
    }
}
