using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services.Printer;

/// <summary>
/// 🌐 로컬 서브넷에서 RAW 9100 포트(HP JetDirect) 응답 프린터를 찾는다.
/// </summary>
/// <remarks>
/// <para><b>의도적으로 제외한 기준</b> — 실기기에서는 오탐을 부를 뿐이다:</para>
/// <list type="bullet">
///   <item>mDNS/Bonjour(5353): 프린터는 종종 mDNS 로 응답하지만 백엔드가 없어 인쇄 못 하는 기기도 많다.</item>
///   <item>OUI 화이트리스트: 제조사 식별이 실제 장비와 맞지 않는 경우가 있다.</item>
///   <item>WSD/SNMP/UPnP: OS 버전·설정에 따라 잡히고 빠지는 기준.</item>
/// </list>
/// <para>
/// <b>판정</b> = 9100 의 SYN-ACK. 포트가 닫혀 있으면 RST, 호스트가 없으면 타임아웃이다.
/// </para>
/// <para>
/// 9100 이 닫혀 있되(RST) LPD 515 또는 IPP 631 이 열린 호스트는 그 프로토콜로 보고한다.
/// 무응답(타임아웃) 호스트에는 다른 포트를 시도하지 않는다.
/// </para>
/// </remarks>
public sealed class NetworkPrinterScanner : INetworkPrinterScanner
{
    /// <summary>
    /// Shared instance with no injection: it uses DefaultProbeAsync and reads adapters through
    /// LocalIPv4Source on each scan.
    /// </summary>
    public static NetworkPrinterScanner Default { get; } = new();

    public const int ProbePort = NetworkPrinterAddress.DefaultPort;
    /// <summary>
    /// Cost of each silent host. At most 1024 hosts run 64 at a time, which makes 16 waves × 350 ms
    /// ≈ 5.6 s for the 9100 pass. Refused hosts add up to two more probes each.
    /// </summary>
    public const int ProbeTimeoutMs = 350;
    public const int MaxConcurrency = 64;

    /// <summary>
    /// 열거된 인터페이스 전체의 후보 호스트를 합친 상한. 초과분은 건너뛰고 로그로 알린다(조용한 누락 금지).
    /// </summary>
    public const int MaxHostsPerScan = 1024;

    /// <summary>
    /// 스캔 대상을 고정하는 환경 변수(쉼표로 구분한 IPv4 주소). 설정돼 있으면 로컬 서브넷 대신 그 주소만(루프백 포함) 프로브한다.
    /// IPv4 가 아닌 항목은 건너뛴다(DNS 조회 없음).
    /// </summary>
    public const string ScanHostsVariable = "POS_PRINTER_SCAN_HOSTS";

    /// <summary>
    /// 9100 에서 RST 가 난 호스트에 2차로 시도하는 포트와 프로토콜.
    /// </summary>
    public static readonly (int Port, NetworkPrinterProtocol Protocol)[] FallbackPorts =
    [
        (NetworkPrinterAddress.LpdDefaultPort, NetworkPrinterProtocol.Lpd),
        (NetworkPrinterAddress.IppDefaultPort, NetworkPrinterProtocol.Ipp),
    ];

    /// <summary>
    /// 로컬 어댑터 열거 원천. 테스트에서 바꾼 뒤에는 반드시 되돌릴 것 — 프로세스 전역이다.
    /// </summary>
    internal static Func<IReadOnlyList<(string Interface, IPAddress Address, IPAddress Mask)>> LocalIPv4Source { get; set; } = EnumerateLocalIPv4;

    private readonly Func<IPAddress, int, CancellationToken, Task<NetworkProbeResult>> _probe;

    // 열거가 예외를 던지면 이번 스캔은 빈 배열로 끝낸다(POS 비차단).
    private readonly Func<IEnumerable<(IPAddress Address, IPAddress Mask)>> _localAddresses;

    // 주입된 열거가 없을 때만 POS_PRINTER_SCAN_HOSTS 를 읽는다.
    private readonly bool _useConfiguredHosts;

    /// <param name="probe">주입형 프로브 — 기존 bool 변형. <c>true</c> 는 Answered, <c>false</c> 는 NoReply 로 매핑되므로 폴백 포트는 시도하지 않는다.</param>
    /// <param name="localAddresses">주입형 열거(테스트용). 넘기지 않으면 <see cref="ScanHostsVariable"/>, 그것도 없으면 <see cref="LocalIPv4Source"/> 가 쓰인다.</param>
    /// <param name="detailedProbe">주입형 상세 프로브 — 넘기면 다른 프로브보다 우선한다.</param>
    public NetworkPrinterScanner(Func<IPAddress, int, CancellationToken, Task<bool>>? probe = null,
                                 Func<IEnumerable<(IPAddress Address, IPAddress Mask)>>? localAddresses = null,
                                 Func<IPAddress, int, CancellationToken, Task<NetworkProbeResult>>? detailedProbe = null)
    {
        // 우선순위: detailedProbe > probe(bool 주입형) > DefaultProbeAsync.
        _probe = detailedProbe ??
                 (probe is not null
                     ? async (ip, port, ct) => await probe(ip, port, ct).ConfigureAwait(false)
                         ? NetworkProbeResult.Answered
                         : NetworkProbeResult.NoReply
                     : DefaultProbeAsync);
        // The default enumeration drops the interface name, so CandidateHosts sees only address
        // and mask.
        _localAddresses = localAddresses ?? (() => LocalIPv4().Select(a => (a.Address, a.Mask)));
        _useConfiguredHosts = localAddresses is null;
    }

    /// <summary>
    /// Runs on the thread pool so CandidateHosts, which is synchronous and may walk up to 1024
    /// addresses, does not block the caller. If ct is already cancelled, the task is cancelled
    /// without starting.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredNetworkPrinter>> ScanAsync(CancellationToken ct)
        => Task.Run(() => ScanCoreAsync(ct), ct);

    /// <summary>발견 이름에 연결 방식 라벨을 붙여 관리자가 직결·LPR·IPP 를 가늠하게 한다.</summary>
    public static string DisplayNameFor(NetworkPrinterAddress address)
        => address.IsRaw ? $"{address} (네트워크 프린터)" : $"{address} (네트워크 프린터 · {address.ProtocolLabel})";

    private async Task<IReadOnlyList<DiscoveredNetworkPrinter>> ScanCoreAsync(CancellationToken ct)
    {
        IReadOnlyList<IPAddress> hosts;
        try
        {
            // The adapter sequence is enumerated inside CandidateHosts, so this try also covers
            // failures raised while enumerating, not just the call.
            hosts = (_useConfiguredHosts ? ConfiguredHosts() : null) ?? CandidateHosts(_localAddresses());
        }
        catch (Exception ex)
        {
            AppLogger.Warn("NetworkPrinter", "로컬 네트워크 조회 실패: " + ex.Message);
            return Array.Empty<DiscoveredNetworkPrinter>();
        }

        if (hosts.Count == 0) return Array.Empty<DiscoveredNetworkPrinter>();

        var found = new List<DiscoveredNetworkPrinter>();
        // Caps in-flight probes at 64. All host tasks are created at once and queue on this gate.
        var gate = new SemaphoreSlim(MaxConcurrency);

        var tasks = hosts.Select(async ip =>
        {
            // This wait sits outside the try, so Release runs only after a slot was actually
            // taken. Cancellation here throws without releasing.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var hit = await ProbeHostAsync(ip, ct).ConfigureAwait(false);
                // Probes finish concurrently on pool threads, so adds to the shared list must be
                // locked.
                if (hit is not null) lock (found) found.Add(hit);
            }
            finally
            {
                gate.Release();
            }
        }).ToArray();

        var cancelled = false;
        try
        {
            // Only cancellation from ct is caught. SafeProbeAsync turns every other probe failure
            // into NoReply, so nothing else should reach this point.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // 취소는 정상 종료다 — 그때까지 모인 부분 결과로 정리하고 아래 로그에 중단을 남긴다.
            cancelled = true;
        }

        List<DiscoveredNetworkPrinter> result;
        lock (found) result = found.OrderBy(f => ToUInt32(IPAddress.Parse(f.Address))).ToList();

        AppLogger.Info("NetworkPrinter",
            $"네트워크 프린터 스캔 {(cancelled ? "중단(취소/타임아웃)" : "완료")} — 후보 {hosts.Count}개 중 응답 {result.Count}개: [{string.Join(", ", result.Select(o => o.Name))}]");
        return result;
    }

    private async Task<DiscoveredNetworkPrinter?> ProbeHostAsync(IPAddress ip, CancellationToken ct)
    {
        // 1차: 9100 SYN-ACK → RAW.
        var raw = await SafeProbeAsync(ip, ProbePort, ct).ConfigureAwait(false);
        // RAW wins when 9100 answers. The fallback ports are never tried for that host.
        if (raw == NetworkProbeResult.Answered)
            return new DiscoveredNetworkPrinter(ip.ToString(), ProbePort, NetworkPrinterProtocol.Raw);

        // 9100 이 닫혀(RST) 있을 때만 LPD/IPP 를 차례로 시도한다.
        if (raw != NetworkProbeResult.Refused)
            return null; // 무응답(타임아웃/프로브 실패) — 그대로 종료.

        // Tried in array order and the first answer wins, so a host with both 515 and 631 open is
        // reported as LPD.
        foreach (var (port, protocol) in FallbackPorts)
        {
            var r = await SafeProbeAsync(ip, port, ct).ConfigureAwait(false);
            if (r == NetworkProbeResult.Answered)
                return new DiscoveredNetworkPrinter(ip.ToString(), port, protocol);
        }

        return null;
    }

    /// <summary>
    /// 주입된 프로브가 기대 예외 타입을 벗어나 던져도 스캔 전체가 깨지지 않도록 연결 실패로 간주한다.
    /// 다만 외부 취소는 흡수하지 않는다 — 호출자가 취소를 인지해 빠르게 정리하도록 그대로 올린다.
    /// </summary>
    private async Task<NetworkProbeResult> SafeProbeAsync(IPAddress ip, int port, CancellationToken ct)
    {
        try
        {
            return await _probe(ip, port, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Includes cancellations not caused by ct. They read as NoReply, so no fallback port
            // is tried.
            return NetworkProbeResult.NoReply;
        }
    }

    /// <summary>
    /// 수동 입력 프리필용: 주소의 폴백 포트(515/631)에 응답하는 서비스가 있으면 해당 프로토콜을 돌려준다.
    /// 드라이버 설치·IP 포트 생성은 하지 않는다 — 읽기 전용 프로브다.
    /// </summary>
    public static async Task<NetworkPrinterProtocol?> DetectFallbackProtocolAsync(string host, CancellationToken ct)
    {
        // Only a literal IPv4/IPv6 string is probed. Host names return null without any DNS
        // lookup.
        if (!IPAddress.TryParse(host, out var ip)) return null;

        foreach (var (port, protocol) in FallbackPorts)
        {
            NetworkProbeResult r;
            // One host checked on demand, so it gets 1000 ms instead of the scan's 350 ms.
            try { r = await DefaultProbeAsync(ip, port, ct, connectTimeoutMs: 1000).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { r = NetworkProbeResult.NoReply; }
            // Answered 일 때만 프로토콜을 권고한다.
            if (r == NetworkProbeResult.Answered) return protocol;
        }

        return null;
    }

    /// <summary><see cref="ScanHostsVariable"/>의 주소 목록. 설정돼 있지 않으면 null.</summary>
    private static IReadOnlyList<IPAddress>? ConfiguredHosts()
    {
        var value = Environment.GetEnvironmentVariable(ScanHostsVariable);
        if (string.IsNullOrWhiteSpace(value)) return null;
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(h => NetworkPrinterAddress.TryCanonicalIPv4(h, out var ip) ? IPAddress.Parse(ip) : null)
            .OfType<IPAddress>()
            .Distinct()
            .ToList();
    }

    /// <summary>서브넷 호스트 후보: 대역의 모든 주소(네트워크·브로드캐스트·자기 자신 제외). /24 보다 넓은 대역은 자신이 속한 /24 로 좁힌다.</summary>
    public static IReadOnlyList<IPAddress> CandidateHosts(IEnumerable<(IPAddress Address, IPAddress Mask)> locals)
    {
        // 자기 자신의 주소는 모든 대역의 후보에서 뺀다.
        var localUints = new HashSet<uint>();
        // Inclusive first/last usable host per adapter. Ranges may overlap when two adapters share
        // a subnet.
        var included = new List<(uint Lo, uint Hi)>();

        foreach (var (address, mask) in locals)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork) continue;
            if (IPAddress.IsLoopback(address)) continue;

            var bytes = address.GetAddressBytes();
            if (bytes[0] == 169 && bytes[1] == 254) continue; // 자동 할당(APIPA) 대역은 프린터 위치가 아니다

            var ownUint = ToUInt32(address);
            // A mask that is not IPv4 is treated as /24.
            var rawMask = mask.AddressFamily == AddressFamily.InterNetwork ? ToUInt32(mask) : 0xFFFFFF00;
            if (rawMask < 0xFFFFFF00) rawMask = 0xFFFFFF00; // /24 보다 넓은 마스크는 /24 로 좁힌다

            var netUint = ownUint & rawMask;
            var bcastUint = netUint | ~rawMask;
            // /31 leaves a gap of 1 and /32 leaves 0. Neither range has a host between network and
            // broadcast.
            if (bcastUint - netUint < 2) continue; // /31·/32 처럼 쓸 호스트가 없는 대역
            // The own address is excluded from every range, including another adapter's range that
            // overlaps it.
            localUints.Add(ownUint);

            included.Add((netUint + 1, bcastUint - 1));
        }

        var seen = new HashSet<uint>();
        var result = new List<IPAddress>();

        foreach (var (lo, hi) in included)
        {
            // The u >= lo test ends the loop if u ever wraps past 0xFFFFFFFF back to 0.
            for (var u = lo; u <= hi && u >= lo; u++)
            {
                // seen drops addresses already added from an earlier overlapping range.
                if (localUints.Contains(u) || !seen.Add(u)) continue;
                result.Add(FromUInt32(u));

                // The cap counts hosts across all adapters. Adapters that come earlier in
                // enumeration order take the budget.
                if (result.Count >= MaxHostsPerScan)
                {
                    // 나머지 대역은 건너뛴다(로그로 알린다 — 조용한 누락 금지).
                    AppLogger.Warn("NetworkPrinter",
                        $"스캔 후보가 상한({MaxHostsPerScan})에 닿아 나머지 대역을 건너뜀 — 어댑터가 많은 환경. 마지막 포함 주소={FromUInt32(u)}");
                    return result;
                }
            }
        }

        return result;
    }

    /// <summary>로컬 IPv4 인터페이스 열거(<see cref="LocalIPv4Source"/> 경유).</summary>
    public static IReadOnlyList<(string Interface, IPAddress Address, IPAddress Mask)> LocalIPv4()
        => LocalIPv4Source();

    private static IReadOnlyList<(string Interface, IPAddress Address, IPAddress Mask)> EnumerateLocalIPv4()
    {
        var result = new List<(string, IPAddress, IPAddress)>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;

            IPInterfaceProperties props;
            try
            {
                props = nic.GetIPProperties();
            }
            catch
            {
                continue; // 순간적으로 사라진 어댑터 — 다른 인터페이스는 계속 본다
            }

            foreach (var addr in props.UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                IPAddress mask;
                try
                {
                    // A missing or unreadable mask falls back to /24, the same width
                    // CandidateHosts clamps to anyway.
                    mask = addr.IPv4Mask ?? IPAddress.Parse("255.255.255.0");
                }
                catch
                {
                    mask = IPAddress.Parse("255.255.255.0");
                }

                result.Add((nic.Name, addr.Address, mask));
            }
        }

        return result;
    }

    /// <summary>
    /// 실제 TCP 연결 — 연결되면 Answered, 거부(RST)면 Refused, 그 밖(타임아웃 포함)은 NoReply.
    /// 상위 토큰에 의한 취소는 그대로 올린다.
    /// </summary>
    private static Task<NetworkProbeResult> DefaultProbeAsync(IPAddress ip, int port, CancellationToken ct)
        => DefaultProbeAsync(ip, port, ct, ProbeTimeoutMs);

    private static async Task<NetworkProbeResult> DefaultProbeAsync(IPAddress ip, int port, CancellationToken ct, int connectTimeoutMs)
    {
        // IPv4 socket only, matching the IPv4-only candidates from CandidateHosts.
        using var client = new TcpClient(AddressFamily.InterNetwork);
        // 성공·실패 모두 이 시한 안에 끝난다.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linked, so either the caller's ct or this deadline cancels the connect. A deadline-only
        // cancel misses the ct filter below and ends as NoReply.
        timeout.CancelAfter(connectTimeoutMs);

        try
        {
            await client.ConnectAsync(ip, port, timeout.Token).ConfigureAwait(false);
            return client.Connected
                ? NetworkProbeResult.Answered
                : NetworkProbeResult.NoReply;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // 상위 토큰에 의한 취소만 별도로 취급
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            // Only this result lets ProbeHostAsync move on to the fallback ports.
            return NetworkProbeResult.Refused; // 명시적 거부(타임아웃 ≠ 닫힘)
        }
        catch
        {
            return NetworkProbeResult.NoReply;
        }
    }

    private static uint ToUInt32(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
    }

    private static IPAddress FromUInt32(uint u)
        => new([(byte)(u >> 24), (byte)(u >> 16), (byte)(u >> 8), (byte)u]);
}
