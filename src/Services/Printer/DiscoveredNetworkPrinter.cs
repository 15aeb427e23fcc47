using System.Net.Sockets;

namespace welretec.Services.Printer;

/// <summary>
/// 네트워크 프린터 탐색 결과.
/// </summary>
public sealed record DiscoveredNetworkPrinter(
    string Address,
    int Port,
    NetworkPrinterProtocol Protocol = NetworkPrinterProtocol.Raw)
{
    /// <summary>이 항목의 연결 주소.</summary>
    public NetworkPrinterAddress ToAddress() => new(Address, Port) { Protocol = Protocol };

    /// <summary>연결 주소의 문자열 표현.</summary>
    public string Name => ToAddress().ToString();

    /// <summary>UI 표시 이름 — 프로토콜을 드러내도록 <see cref="NetworkPrinterScanner.DisplayNameFor"/>로 합성.</summary>
    public string DisplayName => NetworkPrinterScanner.DisplayNameFor(ToAddress());
}
