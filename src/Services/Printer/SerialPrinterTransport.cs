using System.Diagnostics;
using System.IO.Ports;

namespace welretec.Services.Printer;

/// <summary>
/// 🔌 프린터 래퍼 — 시리얼(COM) 트랜스포트. System.IO.Ports 로 8N1 로 연다.
/// 쓰기는 조각으로 나눠 워치독 시한 안에서 보내고, 시한을 넘기면 포트를 닫는다.
/// 열기 실패 예외는 감싸지 않고 그대로 올린다 — <see cref="SerialPortOpenFailureClassifier"/>가 그 Win32/HResult 체인을 읽는다.
/// 열기 성공·실패와 닫기 완료는 <see cref="SerialPortUsageTracker"/>에 남긴다.
/// </summary>
public sealed class SerialPrinterTransport : IPrinterTransport, IPrinterBaudAwareTransport
{
    /// <summary>한 번의 WriteAsync 전체(모든 조각)에 주는 시한.</summary>
    public const int WriteTimeoutMs = 5000;
    private const int ChunkBytes = 1024;
    private const int ProbeReadTimeoutMs = 1200;

    /// <summary>영수증 프린터가 흔히 쓰는 속도 — 가장 흔한 9600·115200 을 앞에 둔다.</summary>
    private static readonly int[] CommonBaudRates = { 9600, 115200, 19200, 38400, 57600 };

    private static readonly byte[] DleEotPrinterStatus = [0x10, 0x04, 0x01];

    private readonly string _portName;
    private readonly int _baudRate;
    private SerialPort? _port;

    public SerialPrinterTransport(string portName, int baudRate)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    /// <summary>열린 뒤의 통신 속도. 열기 전에는 null.</summary>
    public int? OpenedBaudRate { get; private set; }

    /// <summary>속도 찾기 순서: 시작 속도 먼저, 그다음 나머지 흔한 속도(중복 없이).</summary>
    public static IReadOnlyList<int> GetBaudRateSweep(int start)
        => new[] { start }.Concat(CommonBaudRates).Distinct().ToArray();

    public Task OpenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var port = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
        {
            WriteTimeout = WriteTimeoutMs,
            ReadTimeout = ProbeReadTimeoutMs,
        };
        try
        {
            port.Open();
        }
        catch
        {
            port.Dispose();
            SerialPortUsageTracker.RecordOpenFailed(_portName);
            throw;
        }
        SerialPortUsageTracker.RecordOpenSucceeded(_portName);
        _port = port;
        OpenedBaudRate = _baudRate;
        return Task.CompletedTask;
    }

    public async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        var port = _port ?? throw new InvalidOperationException("Serial printer is not open");
        var sw = Stopwatch.StartNew();
        var write = Task.Run(() =>
        {
            for (var offset = 0; offset < data.Length; offset += ChunkBytes)
                port.Write(data, offset, Math.Min(ChunkBytes, data.Length - offset));
        });
        using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (await Task.WhenAny(write, Task.Delay(WriteTimeoutMs, delayCts.Token)).ConfigureAwait(false) == write)
        {
            delayCts.Cancel();
            await write.ConfigureAwait(false);
            AppLogger.Info("Printer", $"Serial '{_portName}'@{_baudRate} wrote {data.Length} bytes in {sw.ElapsedMilliseconds}ms");
            return;
        }

        // 시한 초과나 호출자 취소: 포트를 닫아 막힌 쓰기를 풀고, 이후 쓰기는 곧바로 실패한다.
        AppLogger.Warn("Printer", $"Serial '{_portName}'@{_baudRate} write stopped after {sw.ElapsedMilliseconds}ms ({data.Length} bytes) — port closed");
        Dispose();
        _ = write.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        ct.ThrowIfCancellationRequested();
        throw new InvalidOperationException($"Serial printer {_portName} did not accept data within {WriteTimeoutMs}ms");
    }

    /// <summary>
    /// DLE EOT 상태 요청을 보내고 1바이트 응답을 최대 <see cref="ProbeReadTimeoutMs"/> 기다린다. 응답이 없거나 실패하면 false.
    /// </summary>
    public async Task<bool> ProbeReachableAsync(CancellationToken ct)
    {
        var port = _port;
        if (port is null || !port.IsOpen) return false;
        try
        {
            var result = await Task.Run(() =>
            {
                port.DiscardInBuffer();
                port.Write(DleEotPrinterStatus, 0, DleEotPrinterStatus.Length);
                return port.ReadByte() >= 0;
            }, ct).ConfigureAwait(false);
            AppLogger.Info("Printer", $"Serial '{_portName}'@{_baudRate} DLE EOT probe: {(result ? "status byte received" : "no status byte")}");
            return result;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        var port = Interlocked.Exchange(ref _port, null);
        if (port is null) return;
        try
        {
            port.Close();
            SerialPortUsageTracker.RecordCloseCompleted(_portName);
        }
        catch
        {
            // 닫기 실패는 완료된 닫기가 아니다 — 기록하지 않는다.
        }
    }
}
