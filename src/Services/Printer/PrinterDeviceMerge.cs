using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace welretec.Services.Printer;

/// <summary>
/// 프린터 장치 발견 목록 병합의 순수 규칙 — 하드웨어 없이 검증할 수 있다.
/// 스풀러 목록과 실제 연결 장치를 포트명(COM·USB·IP 주소)으로 대조한다.
/// </summary>
/// <remarks>
/// <b>대조 키는 포트명이다</b> — 드라이버 프린터 이름은 사용자가 바꿀 수 있어 판정에 쓰지 않는다.
/// </remarks>
public static class PrinterDeviceMerge
{
    /// <summary>설치 스풀러 목록이 이미 소유한 COM 포트(정규화) 집합 — 시리얼 프로브가 이 포트를 재스캔하지 않게.</summary>
    public static HashSet<string> PrinterOwnedComPorts(IEnumerable<DiscoveredPrinter> printers)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var printer in printers)
        {
            // Virtual printers are skipped in every rule here, so they never claim a port or an
            // address.
            if (printer.IsVirtualPrinter) continue;

            var port = NormalizeComPort(printer.PortName);

            if (port != null) set.Add(port);
        }

        return set;
    }

    /// <summary>
    /// 스풀러 목록이 이미 소유한(드라이버 있는) IP 주소 집합 — 네트워크 스캔이 이 주소를 '미설치 프린터'로 또 보고하지 않게 한다.
    /// </summary>
    public static HashSet<string> SpoolerInstalledNetworkAddresses(IEnumerable<DiscoveredPrinter> printers)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var printer in printers)
        {
            if (printer.IsVirtualPrinter) continue;

            var match = IPv4InPort.Match(printer.PortName ?? "");

            if (match.Success && NetworkPrinterAddress.TryParse(match.Value, out var address))
            {
                set.Add(address.Host);
            }
        }

        return set;
    }

    /// <summary>
    /// 스풀러 큐가 없는 USB 인쇄 장치를 돌려준다.
    /// 표준 USB 포트(USBnnn)를 소유한 큐가 있는 장치는 빼고, 제조사 USB 포트를 쓰는 큐가 하나라도 있으면 아무것도 보고하지 않는다.
    /// 포트명이 없는 장치는 표준 USB 포트 큐가 하나도 없을 때만 보고한다.
    /// </summary>
    public static List<DiscoveredUsbPrintDevice> DriverlessUsbDevices(
        IEnumerable<DiscoveredUsbPrintDevice> devices,
        IEnumerable<DiscoveredPrinter> spoolerPrinters)
    {
        var ownedUsbPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasForeignUsbDriver = false;

        foreach (var printer in spoolerPrinters)
        {
            if (printer.IsVirtualPrinter) continue;

            // LocalPort 가 "USB001:"/"ESDPRT001:" 처럼 끝에 ':' 를 붙여 비교가 엇나가던 회귀를 막는다.
            var normalized = (printer.PortName ?? "").Trim().TrimEnd(':');

            // Checked before the vendor rule, so "USB001" is never treated as a vendor port.
            if (IsStandardUsbPort(normalized))
            {
                ownedUsbPorts.Add(normalized);

                continue;
            }

            if (IsVendorUsbPort(normalized)) hasForeignUsbDriver = true;
        }

        var result = new List<DiscoveredUsbPrintDevice>();

        foreach (var device in devices)
        {
            // Matched case-insensitively, but the device port name is not trimmed of ':' the way
            // queue names are.
            if (device.PortName != null && ownedUsbPorts.Contains(device.PortName)) continue;

            // 제조사 USB 포트를 쓰는 큐가 있으면 어느 장치가 그 큐인지 알 수 없다 — 미설치 보고를 하지 않는다.
            if (hasForeignUsbDriver) continue;

            // 포트명이 없는 장치는 표준 USB 큐가 하나도 없을 때만 보고한다.
            if (device.PortName == null && ownedUsbPorts.Count > 0) continue;

            result.Add(device);
        }

        return result;
    }

    /// <summary>표준 USB 인쇄 포트(USB001 등)인가.</summary>
    public static bool IsStandardUsbPort(string port)
        => port.Length >= 4 && port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) && char.IsDigit(port[3]);

    /// <summary>제조사/산업용 USB 포트인가(표준 USBnnn 제외).</summary>
    public static bool IsVendorUsbPort(string port)
        => port.StartsWith("ESDPRT", StringComparison.OrdinalIgnoreCase)
           || port.StartsWith("BXL", StringComparison.OrdinalIgnoreCase)
           || port.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase)
           || port.StartsWith("USBPRINT", StringComparison.OrdinalIgnoreCase)
           || port.StartsWith("SEWOO", StringComparison.OrdinalIgnoreCase)
           || port.StartsWith("TSP", StringComparison.OrdinalIgnoreCase)
           || (port.Contains("USB", StringComparison.OrdinalIgnoreCase) && !IsStandardUsbPort(port));

    private static readonly Regex IPv4InPort = new(@"(?<![\d.])\d{1,3}(?:\.\d{1,3}){3}(?![\d.])", RegexOptions.Compiled);

    /// <summary>IP 주소 → 그 주소를 쓰는 첫 스풀러 프린터 이름(대소문자 무시).</summary>
    public static Dictionary<string, string> SpoolerNameByNetworkAddress(IEnumerable<DiscoveredPrinter> printers)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var printer in printers)
        {
            if (printer.IsVirtualPrinter) continue;

            var match = IPv4InPort.Match(printer.PortName ?? "");

            if (match.Success
                && NetworkPrinterAddress.TryParse(match.Value, out var address)
                && !map.ContainsKey(address.Host))
            {
                map[address.Host] = printer.Name;
            }
        }

        return map;
    }

    /// <summary>COM 표기 정규화 — 끝 콜론 제거·대문자화. "COM" 으로 시작하지 않으면 null.</summary>
    public static string? NormalizeComPort(string? port)
    {
        if (string.IsNullOrWhiteSpace(port)) return null;

        // "com3:" becomes "COM3".
        var trimmed = port.Trim().TrimEnd(':').ToUpperInvariant();

        if (!trimmed.StartsWith("COM", StringComparison.Ordinal)) return null;

        return trimmed;
    }

    /// <summary>스풀러 큐가 소유하지 않은 시리얼 포트인가. COM 포트로 정규화되지 않으면 true.</summary>
    public static bool IsFreeSerialPort(string? rawPort, HashSet<string> ownedComPorts)
    {
        var normalized = NormalizeComPort(rawPort);

        // Null, blank or non-COM names count as free, so callers still probe them.
        return normalized == null || !ownedComPorts.Contains(normalized);
    }
}
