using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace welretec.Services.Printer;

public class DiscoveredPrinter
{
    public string Name { get; init; } = "";
    public string PortName { get; init; } = "";
    public string DriverName { get; init; } = "";

    /// <summary>
    /// This is a prefix match, so "COM3:" and "COM10" both count as serial, and such printers are
    /// never USB candidates.
    /// </summary>
    public bool IsSerialPort => PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the printer's port is a virtual/file-backed target (PDF creator,
    /// XPS writer, OneNote, Fax) rather than a physical USB/serial/network port.
    /// </summary>
    public bool IsVirtualPrinter
    {
        get
        {
            var port = (PortName ?? "").Trim();
            // Whitespace-only port names trim to empty and count as virtual.
            if (port.Length == 0) return true;

            // Known virtual port tokens.
            if (port.Equals("FILE:", StringComparison.OrdinalIgnoreCase)) return true;
            if (port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase)) return true;
            // The prefix match also catches "NUL:" and any port name beginning with those three
            // letters.
            if (port.StartsWith("nul", StringComparison.OrdinalIgnoreCase)) return true;
            if (port.StartsWith("SHRFAX:", StringComparison.OrdinalIgnoreCase)) return true;
            if (port.StartsWith("XPSPort:", StringComparison.OrdinalIgnoreCase)) return true;

            // Path-shaped port names are file-backed capture output, NOT physical
            // hardware. Network printers use \\server\share and those should NOT
            // be filtered.
            if (IsFileBackedPort(port)) return true;

            // Final backup: friendly-name / driver tokens.
            var name = Name ?? "";
            var driver = DriverName ?? "";
            // "PDF" anywhere in the name or driver marks the printer virtual, whatever its port.
            // "Fax" matches only the exact name.
            if (name.Contains("PDF", StringComparison.OrdinalIgnoreCase)) return true;
            if (driver.Contains("PDF", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Contains("XPS Document Writer", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Contains("OneNote", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Fax", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }
    }

    /// <summary>Heuristic: looks like a local file path rather than a network UNC
    /// share or a named physical port (COM / LPT / USB / DOT4 / WSD).</summary>
    private static bool IsFileBackedPort(string port)
    {
        // UNC network printers or shares use "\\server\share" — these are NOT
        // virtual, even though they contain a backslash.
        if (port.StartsWith(@"\\", StringComparison.Ordinal)) return false;

        // .pdf in the port name → captured output, not a live port
        if (port.Contains(".pdf", StringComparison.OrdinalIgnoreCase)) return true;

        // Path with a backslash inside that isn't a named physical port:
        if (port.Contains('\\')) return !IsLikelyPhysicalPort(port);

        // Examples: "\\srv\pos" gives false, "C:\out\r.pdf" gives true, "C:\cap\r.prn" gives true,
        // and "USB001" gives false because it has no backslash.
        return false;
    }

    /// <summary>Cases where a backslash appears inside a physical device name
    /// — treat these as physical even though the generic rule above might
    /// have said otherwise.</summary>
    private static bool IsLikelyPhysicalPort(string port)
    {
        // This is only consulted for non-UNC port names that contain a backslash. A match keeps
        // such a name physical.
        return port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("ESDPRT", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("BXL_USB", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Non-serial, non-virtual printers are treated as candidates to open via the
    /// Windows Spooler (raw USB).
    /// </summary>
    public bool IsUsbCandidate => !IsSerialPort && !IsVirtualPrinter;

    /// <summary>
    /// True for any non-virtual device that the Windows Print Spooler can reach
    /// in raw mode.
    /// </summary>
    public bool IsSpoolerAddressable => !IsVirtualPrinter;
}

/// <summary>
/// Enumerates installed printers via EnumPrinters with PRINTER_ENUM_LOCAL.
/// </summary>
public static class WindowsPrinterEnumerator
{
    // PRINTER_ENUM_LOCAL returns only locally installed printers.
    private const int PRINTER_ENUM_LOCAL = 0x00000002;

    /// <summary>
    /// This uses a two-call pattern: the first call sizes with a null buffer, the second fills it.
    /// Level 2 must match PRINTER_INFO_2 below.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "EnumPrintersW")]
    private static extern bool EnumPrinters(
        int flags, string name, int level, IntPtr buffer, int bufferSize,
        out int bytesNeeded, out int countReturned);

    // PRINTER_INFO_2 — Microsoft:
    // https://learn.microsoft.com/en-us/windows/win32/api/winspool/ns-winspool-printer_info_2w
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pServerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pShareName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPortName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDriverName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pComment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pLocation;
        public IntPtr          pDevMode;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pSepFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPrintProcessor;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDatatype;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pParameters;
        public IntPtr          pSecurityDescriptor;
        public uint             Attributes;
        public uint             Priority;
        public uint             DefaultPriority;
        public uint             StartTime;
        public uint             UntilTime;
        public uint             Status;
        public uint             cJobs;
        public uint             AveragePPM;
    }

    /// <summary>
    /// Returns every locally installed printer as a DiscoveredPrinter.
    /// On non-Windows (e.g. the macOS dev host), returns an empty list rather
    /// than throwing.
    /// </summary>
    public static List<DiscoveredPrinter> EnumerateLocal()
    {
        var result = new List<DiscoveredPrinter>();
        // On non-Windows the empty list is returned without touching winspool.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            AppLogger.Info("PrinterEnum", "skipping — not on Windows");
            return result;
        }

        try
        {
            // First call queries the required buffer size.
            EnumPrinters(PRINTER_ENUM_LOCAL, null!, 2, IntPtr.Zero, 0,
                out int needed, out _);
            // The error is read immediately, before the logger runs any other call that could
            // overwrite it. A nonzero value is expected on the sizing call and is only logged.
            int sizingError = Marshal.GetLastWin32Error();
            AppLogger.Info("PrinterEnum",
                $"EnumPrinters sizing call: needed={needed} bytes, lastError={sizingError}");

            // A needed size of zero means there is nothing to enumerate, and no buffer is
            // allocated.
            if (needed <= 0)
            {
                AppLogger.Info("PrinterEnum", "no printers registered (needed=0)");
                return result;
            }

            IntPtr buf = Marshal.AllocHGlobal(needed);
            try
            {
                // If the required size grew between the two calls, this call fails and the method
                // returns an empty list.
                if (!EnumPrinters(PRINTER_ENUM_LOCAL, null!, 2, buf, needed,
                        out _, out int returned))
                {
                    int fillError = Marshal.GetLastWin32Error();
                    AppLogger.Error("PrinterEnum",
                        $"EnumPrinters fill call failed (lastError={fillError})");
                    return result;
                }

                AppLogger.Info("PrinterEnum", $"EnumPrinters returned {returned} printer(s)");
                // Entries sit back to back at the start of the buffer, with their strings stored
                // later in the same buffer, so buf must stay alive until the loop ends. On 64-bit
                // the stride is 13×8 + 8×4 = 136 bytes, so entry 2 starts at byte 272.
                int stride = Marshal.SizeOf<PRINTER_INFO_2>();
                for (int i = 0; i < returned; i++)
                {
                    // PtrToStructure copies the strings out here, so the entries remain valid
                    // after buf is freed.
                    var info = Marshal.PtrToStructure<PRINTER_INFO_2>(IntPtr.Add(buf, i * stride));
                    var entry = new DiscoveredPrinter
                    {
                        Name = info.pPrinterName ?? "",
                        PortName = info.pPortName ?? "",
                        DriverName = info.pDriverName ?? "",
                    };
                    AppLogger.Info("PrinterEnum",
                        $"  [{i}] name='{entry.Name}' port='{entry.PortName}' driver='{entry.DriverName}' " +
                        $"virtual={entry.IsVirtualPrinter} serial={entry.IsSerialPort} usbCandidate={entry.IsUsbCandidate} " +
                        $"attr=0x{info.Attributes:X}");
                    result.Add(entry);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        catch (Exception ex)
        {
            // winspool can blow up if the spooler service is stopped or a
            // printer driver crashes inside its port provider. Log the
            // failure and return what we have.
            AppLogger.Error("PrinterEnum", "EnumPrinters threw", ex);
        }

        // After an exception, entries added before it are kept, so the list may be partial.
        return result;
    }
}
