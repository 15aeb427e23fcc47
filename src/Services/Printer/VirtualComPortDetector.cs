using System;

namespace welretec.Services.Printer;

/// <summary>
/// Detects COM ports that are virtual null-modem bridges (com0com, Serial Port
/// Emulator by Eltima, vspd, null-modem) rather than real serial hardware.
///
/// This is the COM-port analog of <see cref="DiscoveredPrinter.IsVirtualPrinter"/>,
/// which filters spooler entries like PDF/Fax/XPS. Matching is done on the
/// Win32 friendly name.
/// </summary>
public static class VirtualComPortDetector
{
    // Lowercased substrings matched against the Win32 friendly-name the COM
    // port provider reported (e.g. "com0com - serial port emulator (COM9)").
    private static readonly string[] Tokens =
    {
        "com0com",
        "serial port emulator",
        "port emulator",
        "virtual serial",
        "null-modem",
        "null modem",
        "vspd",
        "eltima",
        "가상 직렬",   // ko-KR
        "가상 시리얼", // alternate ko-KR spelling
    };

    /// <summary>
    /// Vendor tokens that are strong signals the device behind the COM port is
    /// a real thermal printer. A match vetoes the virtual-port classification.
    /// </summary>
    private static readonly string[] PrinterVendors =
    {
        "bixolon",        // BIXOLON SRP-350III / SRP-E300
        "sewoo",          // Sewoo SLK-TS400II / SLK-TL400
        "epson",          // Epson TM-U220 / TM-U950 / TM-T20IIA
        "star micronics", // Star TSP100III / mC-Print3
        "sam4s",          // SAM4S Prime 80 / Prime 57
        "citizen",        // Citizen CT-S31-II / CT-S651
        "custom s.p.a",   // Custom VKP80 / VKP80II
        "custom america",
        "custom engineering",
        "hwasung",        // Hwasung TP-EL233-US
        "wincor",         // Wincor Nixdorf Beetle M
        "posbank",        // Posbank POS printer line
        "kpos",
    };

    /// <returns>True when the friendly name matches a known virtual-port
    /// marker; always false when null or empty. A token match is vetoed when
    /// the name also contains a known printer vendor — see
    /// <see cref="PrinterVendors"/>.</returns>
    public static bool IsVirtual(string? friendlyName)
    {
        // Null or whitespace returns false, so an unnamed port is never classed as virtual.
        if (string.IsNullOrWhiteSpace(friendlyName)) return false;

        // Veto FIRST: any known printer vendor name in the entry means this is
        // a real printer, not a virtual pair.
        foreach (var vendor in PrinterVendors)
        {
            // The vendor check runs before the token check, so "Epson port emulator (COM5)"
            // returns false despite matching a token. Vendors are matched as substrings too, so
            // "citizen" anywhere in the name vetoes.
            if (friendlyName.Contains(vendor, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        foreach (var token in Tokens)
        {
            // The comparison ignores case, so the lowercase entries also match "COM0COM" or "Null
            // Modem".
            if (friendlyName.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
