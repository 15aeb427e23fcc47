using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services.Printer;

/// <summary>프린터 한 대로 바이트를 보내는 연결. 열기 → 쓰기 → Dispose 로 닫는다.</summary>
public interface IPrinterTransport : IDisposable
{
    Task OpenAsync(CancellationToken cancellationToken);
    Task WriteAsync(byte[] data, CancellationToken cancellationToken);
    Task<bool> ProbeReachableAsync(CancellationToken cancellationToken);
}

/// <summary>작업 전체를 한 번의 WriteAsync 로 받아야 하는 전송(LPD, IPP).</summary>
public interface IJobPrinterTransport
{
}

/// <summary>연 뒤 실제로 맞춘 통신 속도를 알려주는 전송(시리얼).</summary>
public interface IPrinterBaudAwareTransport
{
    int? OpenedBaudRate { get; }
}

public interface INetworkPrinterScanner
{
    Task<IReadOnlyList<DiscoveredNetworkPrinter>> ScanAsync(CancellationToken cancellationToken);
}

public enum NetworkProbeResult
{
    Answered,
    Refused,
    NoReply
}

public enum TableAlign
{
    Left,
    Center,
    Right
}

public enum PrinterModelHint
{
    None,
    StarTsp100,
    StarTsp100Gen4,
    StarLineMode,
    Unknown = None
}

public sealed record SerialPortUsageSnapshot(
    string PortName,
    DateTimeOffset? LastOpenSucceededAtUtc,
    DateTimeOffset? LastCloseCompletedAtUtc,
    DateTimeOffset? LastOpenFailedAtUtc,
    long SuccessCount,
    long FailureCount,
    long? LastSuccessfulCloseElapsedMs);
