using System;
using System.Collections.Generic;
using System.Linq;
using welretec.Models;

namespace welretec.Services.Printer;

/// <summary>
/// Chooses the right transport for a <see cref="PrinterSettings"/> slot.
/// <para>
/// Serial slots are recognised by their type or a <c>COM</c>/<c>/dev/</c> name, raw USB
/// slots by their <c>rawusb:</c> name. A name that parses as <c>hostname[:port]</c> and is
/// not a local spooler queue is a network printer; anything else goes through the
/// spooler USB transport. <see cref="InferType(string)"/> classifies names that have no
/// stored type.
/// </para>
/// </summary>
public static class PrinterTransportFactory
{
    public const string SerialType = "serialport";
    public const string NetworkType = "network";
    public const string RawUsbType = "rawusb";
    public const string UsbType = "usb";

    /// <summary>
    /// Replaceable lookup used by IsNetwork and the one-argument InferType. It answers whether the
    /// local spooler already has a queue with this exact name.
    /// </summary>
    internal static Func<string, bool> SpoolerHasPrinter { get; set; } = DefaultSpoolerHasPrinter;

    private static readonly object SpoolerCacheLock = new();
    private static HashSet<string>? _spoolerNamesCache;
    private static long _spoolerCacheAtTicks;
    private const int SpoolerCacheTtlMs = 5000;

    public static bool IsRawUsb(string? type, string name)
        => RawUsbDeviceId.IsRawUsbName(name);

    public static bool IsRawUsb(PrinterSettings slot)
        => IsRawUsb(slot.Type, slot.Name);

    public static bool IsSerial(string? type, string? name)
        => (type ?? "") == SerialType
           || (name ?? "").StartsWith("COM", StringComparison.OrdinalIgnoreCase)
           || (name ?? "").StartsWith("/dev/", StringComparison.OrdinalIgnoreCase);

    public static bool IsSerial(PrinterSettings slot)
        => IsSerial(slot.Type, slot.Name);

    private static bool DefaultSpoolerHasPrinter(string name)
    {
        HashSet<string> snapshot;
        lock (SpoolerCacheLock)
        {
            var now = Environment.TickCount64;
            // TickCount64 is monotonic and 64-bit, so the subtraction cannot wrap. The set is
            // rebuilt at most once every 5000 ms, and on the first call.
            if (_spoolerNamesCache == null || now - _spoolerCacheAtTicks > SpoolerCacheTtlMs)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // If enumeration throws, an empty set is still cached for the full TTL. During
                    // that window every parseable name counts as not known to the spooler.
                    foreach (var d in WindowsPrinterEnumerator.EnumerateLocal()) set.Add(d.Name);
                }
                catch { }
                // The set is only ever replaced whole and never changed after it is published.
                // That lets the lookup below run outside the lock.
                _spoolerNamesCache = set;
                _spoolerCacheAtTicks = now;
            }
            snapshot = _spoolerNamesCache;
        }
        // Matching ignores case, so a queue named "xprinter" also matches "Xprinter".
        return snapshot.Contains(name);
    }

    /// <summary>
    /// A slot is a network printer when its address parses as one. Windows USB/Spooler
    /// print queues can also parse as <c>hostname[:port]</c> (e.g. "Xprinter XP-365B"),
    /// so names the spooler already knows are not treated as network printers.
    /// </summary>
    public static bool IsNetwork(string? type, string name)
    {
        // Serial is checked first, so a COM or /dev/ name is never a network printer even if it
        // parses as an address.
        if (IsSerial(type, name)) return false;
        var explicitNetwork = (type ?? "") == NetworkType;
        // Only a slot whose stored type is network may name its printer by LAN hostname. Names with
        // no type or another type must be IPv4 addresses.
        var parsed = (explicitNetwork
            ? NetworkPrinterAddress.TryParse(name, allowHostname: true, out _)
            : NetworkPrinterAddress.TryParse(name, out _));
        return parsed && !SpoolerHasPrinter(name.Trim());
    }

    public static bool IsNetwork(PrinterSettings slot)
        => IsNetwork(slot.Type, slot.Name);

    /// <summary>
    /// Best-effort classification for a name that has no stored type.
    /// A parseable address like "Xprinter" stays a queue name when Windows already has that printer.
    /// </summary>
    public static string InferType(string name)
        => InferType(name, SpoolerHasPrinter);

    /// <summary>
    /// Same rules as IsNetwork, with the spooler lookup passed in instead of read from the static
    /// property.
    /// </summary>
    public static string InferType(string name, Func<string, bool> spoolerHasPrinter)
    {
        if (IsSerial(null, name)) return SerialType;
        if (RawUsbDeviceId.IsRawUsbName(name)) return RawUsbType;
        return NetworkPrinterAddress.TryParse(name, out _) && !spoolerHasPrinter(name.Trim())
            ? NetworkType
            : UsbType;
    }

    /// <summary>
    /// The order of checks sets precedence: serial, then rawusb:, then network, then the spooler
    /// USB transport as the fallback.
    /// </summary>
    public static IPrinterTransport Create(PrinterSettings slot)
    {
        if (IsSerial(slot))
            return new SerialPrinterTransport(slot.Name, slot.BaudRate);

        if (IsRawUsb(slot))
            return new RawUsbPrinterTransport(slot.Name);

        if (IsNetwork(slot))
        {
            NetworkPrinterAddress.TryParse(slot.Name, allowHostname: true, out var address);
            // The protocol from the parsed address selects LPD, IPP, or the plain network
            // transport. Any other value uses the plain one.
            return address.Protocol switch
            {
                NetworkPrinterProtocol.Lpd => new LpdPrinterTransport(address),
                NetworkPrinterProtocol.Ipp => new IppPrinterTransport(address),
                _ => new NetworkPrinterTransport(address),
            };
        }

        return new UsbPrinterTransport(slot.Name);
    }
}

public class PrintResult
{
    public List<PrintSlotResult> Slots { get; } = new();

    /// <summary>
    /// True only when at least one slot was processed and every one succeeded.
    /// </summary>
    public bool AllSucceeded => Slots.Count > 0 && Slots.All(s => s.Success);

    public bool AnySucceeded => Slots.Any(s => s.Success);

    /// <summary>
    /// True when the print produced no slot results because no printers were active.
    /// Callers should show a distinct "no active printers" message instead of combining
    /// it with the per-slot error branch.
    /// </summary>
    public bool NoActivePrinters => Slots.Count == 0;

    public string ToUserMessage(string okMessage)
    {
        // This must come first. With no slots AllSucceeded and AnySucceeded are both false, and
        // First() below would throw on an empty list.
        if (NoActivePrinters) return "활성화된 프린터가 없습니다.";
        if (AllSucceeded) return okMessage;
        if (!AnySucceeded)
        {
            // Only the first failing slot's error is shown. A null Error prints as an empty
            // string.
            var first = Slots.First(s => !s.Success);
            return $"인쇄 실패: {first.Error}";
        }
        var failed = Slots.First(s => !s.Success);
        return $"일부 프린터 인쇄 실패: {failed.Error}";
    }
}

public class PrintSlotResult
{
    public int SlotIndex { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int? BaudRate { get; set; }
    public string? FailureLabel { get; set; }
    /// <summary>True when the failure is a sharing conflict (port held by another app).</summary>
    public bool IsPortBusy => FailureLabel == SerialPortOpenFailureClassifier.AccessDeniedLabel;

    /// <summary>
    /// Logo transport outcome. <c>null</c> = logo branch never ran. Otherwise one of
    /// <see cref="LogoSent"/>, <see cref="LogoFailed"/> or <see cref="LogoFailedUnflushed"/>.
    /// </summary>
    public string? LogoWrite { get; set; }

    public const string LogoSent = "sent";
    public const string LogoFailed = "failed";
    public const string LogoFailedUnflushed = "failed-unflushed";
    public const string LogoNone = "none";
}
