using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services.Printer;

/// <summary>
/// 🌐 프린터 래퍼 — 네트워크 트랜스포트. <see cref="NetworkIo"/> 로 연결한 TCP 소켓에 바이트를 그대로 쓴다.
/// <see cref="ProbeReachableAsync"/>는 인쇄 경로에만 쓴다 — 스캔은 <see cref="NetworkPrinterScanner"/>의 연결 응답 판정만 쓴다.
/// 상태 조회(DLE EOT) 응답은 OpenAsync에서 읽지 않는다.
/// </summary>
public sealed class NetworkPrinterTransport : IPrinterTransport, IDisposable
{
    public const int ConnectTimeoutMs = NetworkIo.ConnectTimeoutMs;

    /// <summary>
    /// NetworkStream.WriteAsync는 상대가 수신을 멈추면 Task가 끝나지 않을 수 있다 — 워치독 시한을 두어
    /// 인쇄 호출이 무한히 묶이지 않게 한다. 시한을 넘기면 소켓을 폐기한다.
    /// </summary>
    public const int WriteTimeoutMs = 5000;

    private readonly NetworkPrinterAddress _address;
    private TcpClient? _client;
    private NetworkStream? _stream;

    public NetworkPrinterTransport(NetworkPrinterAddress address) => _address = address;

    public NetworkPrinterAddress Address => _address;

    public async Task OpenAsync(CancellationToken ct)
    {
        // If GetStream fails, the new client is disposed here. _client is assigned only after a
        // stream exists, so a failed open leaves the old state untouched.
        var client = await NetworkIo.ConnectAsync(_address, ct).ConfigureAwait(false);
        try
        {
            _stream = client.GetStream();
        }
        catch
        {
            client.Dispose();
            throw;
        }
        _client = client;
    }

    public async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        // After a watchdog abort both fields are null, so every write throws until OpenAsync runs
        // again.
        if (_client is null || _stream is null || !_client.Connected)
        {
            throw new InvalidOperationException("Network printer is not connected");
        }

        var sw = Stopwatch.StartNew();

        // ConfigureAwait(false): UI 스레드에서 재개되지 않게 한다.
        // FlushAsync: 실제 전송까지 기다린다 — 워치독 시한 안에서만 await하므로 무한 대기에 빠지지 않는다.
        var io = WriteAndFlushAsync(_stream, data);
        // false means the watchdog fired and AbortSocket already ran. The io task is abandoned,
        // not awaited.
        if (!await RunWithWatchdogAsync(io, WriteTimeoutMs, ct).ConfigureAwait(false))
        {
            // 워치독이 소켓을 폐기했다 — 찢긴 연결이 다음 인쇄로 넘어가지 않는다.
            AppLogger.Warn("Printer", $"Network '{_address}' write watchdog fired after {sw.ElapsedMilliseconds}ms ({data.Length} bytes) — socket aborted");
            throw new InvalidOperationException($"Network printer {_address} did not accept data within {WriteTimeoutMs}ms");
        }
        try
        {
            // io has already finished here. Awaiting it only rethrows its exception, if any.
            await io.ConfigureAwait(false);
        }
        catch
        {
            // 시한 안에 예외가 난 경우(연결 리셋 등)에도 소켓을 폐기한다.
            // 예외는 그대로 전파해 호출자가 인쇄 실패를 인지하게 한다 — 숨기지 않는다.
            AbortSocket();
            throw;
        }

        // 커널이 송신 버퍼에 받아들인 시각이다. 프린터의 출력 완료가 아니다.
        AppLogger.Info("Printer", $"Network '{_address}' wrote {data.Length} bytes in {sw.ElapsedMilliseconds}ms (kernel-accepted, not print-confirmed)");
    }

    private static async Task WriteAndFlushAsync(NetworkStream stream, byte[] data)
    {
        await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// DLE EOT 프린터 상태를 요청하고 1바이트 응답을 최대 <see cref="ProbeReadTimeoutMs"/> 기다린다.
    /// 응답이 없거나 실패하면 <c>false</c>를 돌려준다. 시한을 넘기면 쓰기 워치독과 같이 소켓을 폐기한다.
    /// </summary>
    public async Task<bool> ProbeReachableAsync(CancellationToken ct)
    {
        if (_client is null || _stream is null || !_client.Connected)
        {
            return false;
        }

        try
        {
            var io = ProbeAsync(_stream);
            var completed = await RunWithWatchdogAsync(io, ProbeReadTimeoutMs, ct).ConfigureAwait(false);
            // io is awaited only when it finished within the limit. A read of 0 bytes (peer
            // closed) counts as unreachable, and any single byte counts as reachable; its value is
            // not inspected.
            var result = completed && await io.ConfigureAwait(false);
            AppLogger.Info("Printer", $"Network '{_address}' DLE EOT probe: {(result ? "status byte received" : completed ? "no status byte" : $"no reply within {ProbeReadTimeoutMs}ms (socket aborted)")}");
            return result;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<bool> ProbeAsync(NetworkStream stream)
    {
        await stream.WriteAsync(DleEotPrinterStatus, 0, DleEotPrinterStatus.Length).ConfigureAwait(false);
        var buf = new byte[1];
        return await stream.ReadAsync(buf, 0, 1).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// 쓰기(최대 5초)보다 짧게 둬 인쇄 체감 지연을 늘리지 않는다.
    /// </summary>
    private const int ProbeReadTimeoutMs = 1200;

    private static readonly byte[] DleEotPrinterStatus = [0x10, 0x04, 0x01];

    private Task<bool> RunWithWatchdogAsync(Task io, int timeoutMs, CancellationToken ct)
        => NetworkIo.RunWithWatchdogAsync(io, timeoutMs, ct, AbortSocket);

    private void AbortSocket()
    {
        // Nulling both fields makes later writes throw and turns Dispose into a no-op.
        NetworkIo.Abort(_client, _stream);
        _stream = null;
        _client = null;
    }

    public void Dispose()
    {
        // Close errors are swallowed so Dispose never throws. It can run after AbortSocket, when
        // both fields are already null.
        try { _stream?.Close(); } catch { }
        try { _client?.Close(); } catch { }
        _stream = null;
        _client = null;
    }
}
