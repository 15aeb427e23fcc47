/*
 * Sends raw byte streams to a named Windows printer through the print spooler. The constructor
 * only stores the printer name. OpenAsync opens a spooler handle, checks the printer's reported
 * status, and then starts one RAW document and page. WriteAsync pushes bytes into that page and
 * needs a successful OpenAsync first. Dispose uses the three shared fields to end only the steps
 * that actually started, in reverse order, and then closes the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services.Printer;

/// <summary>
/// Thermal printer driven through the Win32 Windows Spooler (winspool.drv).
///
/// <c>winspool.drv</c> is part of the Windows OS itself. This transport sends
/// raw ESC/POS bytes through the spooler, which hands them to whatever
/// port (USB/serial/LPT) is bound to the printer.
/// </summary>
public partial class UsbPrinterTransport : IPrinterTransport, IDisposable
{
    private readonly string _printerName;
    /// <summary>
    /// Set by OpenPrinter in OpenAsync and reset to IntPtr.Zero by Dispose; every other member
    /// treats IntPtr.Zero as "not open".
    /// </summary>
    private IntPtr _handle = IntPtr.Zero;
    /// <summary>
    /// These two flags are set only after their Start call succeeds. If OpenAsync throws partway,
    /// Dispose then ends exactly the stages that began.
    /// </summary>
    private bool _docStarted;
    private bool _pageStarted;

    // winspool PRINTER_STATUS_* bits that mean "cannot print right now".
    // PRINTER_STATUS_PAUSED / BUSY / PENDING_DELETION are intentionally excluded.
    private const uint BadStatusMask =
        PRINTER_STATUS_ERROR
        | PRINTER_STATUS_PAPER_JAM
        | PRINTER_STATUS_PAPER_OUT
        | PRINTER_STATUS_PAPER_PROBLEM
        | PRINTER_STATUS_OFFLINE
        | PRINTER_STATUS_OUT_OF_MEMORY
        | PRINTER_STATUS_DOOR_OPEN
        | PRINTER_STATUS_SERVER_OFFLINE
        | PRINTER_STATUS_USER_INTERVENTION
        | PRINTER_STATUS_NOT_AVAILABLE
        | PRINTER_STATUS_NO_TONER;

    // winspool.drv PRINTER_STATUS_* constants (see Windows docs, "PRINTER_INFO_2"
    // and the value table under "Printer Status Flags" in winspool.h).
    private const uint PRINTER_STATUS_ERROR           = 0x00000002;
    /// <summary>
    /// Bit values from the PRINTER_INFO_2 Status field; they take part in the test only through
    /// BadStatusMask.
    /// </summary>
    private const uint PRINTER_STATUS_PAPER_JAM       = 0x00000008;
    private const uint PRINTER_STATUS_PAPER_OUT       = 0x00000010;
    private const uint PRINTER_STATUS_PAPER_PROBLEM   = 0x00000040;
    private const uint PRINTER_STATUS_OFFLINE         = 0x00000080;
    private const uint PRINTER_STATUS_OUT_OF_MEMORY   = 0x00200000;
    private const uint PRINTER_STATUS_DOOR_OPEN       = 0x00400000;
    private const uint PRINTER_STATUS_SERVER_OFFLINE  = 0x02000000;
    private const uint PRINTER_STATUS_USER_INTERVENTION = 0x00100000;
    private const uint PRINTER_STATUS_NOT_AVAILABLE   = 0x00001000;
    private const uint PRINTER_STATUS_NO_TONER        = 0x00040000;

    public UsbPrinterTransport(string printerName)
    {
        _printerName = printerName;
    }

    public Task OpenAsync(CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new NotSupportedException(
                "USB printing is only supported on Windows. Use a Serial COM port for development on macOS.");
        }

        // The handle is stored before the zero check, so a later throw in this method leaves the
        // handle for Dispose to close.
        if (!OpenPrinter(_printerName, out _handle, IntPtr.Zero) || _handle == IntPtr.Zero)
        {
            throw new InvalidOperationException(
                $"OpenPrinter failed for '{_printerName}' (Win32 error {Marshal.GetLastWin32Error()})");
        }

        // Pre-flight: ask the spooler for the printer's current state BEFORE we
        // allocate a print job, so a faulted printer surfaces a readable message.
        ThrowIfPrinterNotReady();

        var di = new DOC_INFO_1
        {
            pDocName = "Obnelor POS Receipt",
            pOutputFile = null,
            pDataType = "RAW",
        };
        if (!StartDocPrinter(_handle, 1, ref di))
        {
            throw new InvalidOperationException("StartDocPrinter failed");
        }
        _docStarted = true;

        // A page is started because WriteAsync writes into the open page, and Dispose ends the
        // page before the document.
        if (!StartPagePrinter(_handle))
        {
            throw new InvalidOperationException("StartPagePrinter failed");
        }
        _pageStarted = true;

        return Task.CompletedTask;
    }

    public Task WriteAsync(byte[] data, CancellationToken ct)
    {
        if (_handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("USB printer is not open");
        }

        // WritePrinter takes a native pointer, so the managed array is copied into unmanaged
        // memory. The finally block frees that memory even when WritePrinter fails.
        var buf = Marshal.AllocCoTaskMem(data.Length);
        try
        {
            Marshal.Copy(data, 0, buf, data.Length);
            if (!WritePrinter(_handle, buf, data.Length, out var written))
            {
                throw new InvalidOperationException(
                    $"WritePrinter failed (Win32 error {Marshal.GetLastWin32Error()})");
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(buf);
        }
        return Task.CompletedTask;
    }

    public Task<bool> ProbeReachableAsync(CancellationToken ct)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// 시작한 페이지·문서를 역순으로 끝낸 뒤 프린터 핸들을 닫는다. 두 번 불러도 된다.
    /// </summary>
    public void Dispose()
    {
        // Nothing is open, or Dispose already ran, so a second call does nothing.
        if (_handle == IntPtr.Zero) return;
        if (_pageStarted) EndPagePrinter(_handle);
        if (_docStarted) EndDocPrinter(_handle);
        ClosePrinter(_handle);
        _pageStarted = false;
        _docStarted = false;
        _handle = IntPtr.Zero;
    }

    /// <summary>
    /// Pre-flight check: ask the spooler for the printer's current state and
    /// throw if it's not in a usable state. Called before StartDocPrinter.
    /// </summary>
    private void ThrowIfPrinterNotReady()
    {
        uint status;
        try
        {
            // Both a false return and an exception count as "unknown state". In either case
            // printing goes on, and any real fault surfaces from StartDocPrinter instead.
            if (!TryGetPrinterStatus(out status)) return; // probe failure → don't block print
        }
        catch
        {
            // A throw during a status probe should never block an actual
            // print — fall through to StartDocPrinter and let its error
            // surface naturally.
            return;
        }

        // Any nonzero status is logged, including bits outside the mask, so a paused or busy
        // printer still shows up in the log without blocking.
        if (status != 0)
        {
            AppLogger.Info("Printer", $"USB '{_printerName}' spooler status=0x{status:X}");
        }

        // Only masked bits block printing. For example, status 0x10 (PAPER_OUT) gives 0x10 after
        // the AND and throws. A status made only of unmasked bits gives 0 and passes. The throw
        // happens after OpenPrinter but before StartDocPrinter, so the caller's Dispose only has
        // to close the handle.
        if ((status & BadStatusMask) != 0)
        {
            throw new InvalidOperationException(
                "프린터 '" + _printerName + "' 가 출력 불가 상태입니다. 전원/용지/연결을 확인해주세요.");
        }
    }

    private bool TryGetPrinterStatus(out uint status)
    {
        status = 0;
        // Standard two-call pattern: the first call, with no buffer, only reports the size that
        // level 2 needs. A size of zero or less is treated as a failed probe.
        GetPrinter(_handle, 2, IntPtr.Zero, 0, out var bytesNeeded);
        if (bytesNeeded <= 0) return false;
        var buf = Marshal.AllocCoTaskMem(bytesNeeded);
        try
        {
            // The second call fills the sized buffer. The PRINTER_INFO_2 header sits at the start
            // of the buffer, and the string fields point to data inside the same buffer.
            if (!GetPrinter(_handle, 2, buf, bytesNeeded, out _)) return false;
            // Only Status is kept. The whole struct is marshalled because Status sits after the
            // string and pointer fields, so the declared field order decides the offset it is read
            // from.
            var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buf);
            status = info.Status;
            return true;
        }
        finally
        {
            Marshal.FreeCoTaskMem(buf);
        }
    }

    private static string DescribeStatus(uint bad)
    {
        var parts = new System.Collections.Generic.List<string>();
        if ((bad & PRINTER_STATUS_OFFLINE) != 0) parts.Add("오프라인");
        if ((bad & PRINTER_STATUS_SERVER_OFFLINE) != 0) parts.Add("서버 오프라인");
        if ((bad & PRINTER_STATUS_NOT_AVAILABLE) != 0) parts.Add("사용 불가");
        if ((bad & PRINTER_STATUS_PAPER_OUT) != 0) parts.Add("용지 없음");
        if ((bad & PRINTER_STATUS_PAPER_JAM) != 0) parts.Add("용지 걸림");
        if ((bad & PRINTER_STATUS_PAPER_PROBLEM) != 0) parts.Add("용지 문제");
        if ((bad & PRINTER_STATUS_DOOR_OPEN) != 0) parts.Add("덮개 열림");
        if ((bad & PRINTER_STATUS_USER_INTERVENTION) != 0) parts.Add("사용자 조치 필요");
        if ((bad & PRINTER_STATUS_NO_TONER) != 0) parts.Add("토너/잉크 없음");
        if ((bad & PRINTER_STATUS_OUT_OF_MEMORY) != 0) parts.Add("메모리 부족");
        if ((bad & PRINTER_STATUS_ERROR) != 0) parts.Add("오류");
        return parts.Count > 0 ? string.Join(", ", parts) : $"0x{bad:X}";
    }

    #region Win32 interop

    /// <summary>
    /// GetPrinterW is named explicitly to match CharSet.Unicode. The out bytesNeeded value is what
    /// the sizing call in TryGetPrinterStatus relies on.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetPrinterW")]
    private static extern bool GetPrinter(
        IntPtr handle, int level, IntPtr buffer, int bufferSize, out int bytesNeeded);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenPrinter")]
    private static extern bool OpenPrinter(
        string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "StartDocPrinter")]
    private static extern bool StartDocPrinter(
        IntPtr handle, int level, ref DOC_INFO_1 di);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "StartPagePrinter")]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "WritePrinter")]
    private static extern bool WritePrinter(
        IntPtr handle, IntPtr buf, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "EndPagePrinter")]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "EndDocPrinter")]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "ClosePrinter")]
    private static extern bool ClosePrinter(IntPtr handle);

    /// <summary>
    /// Sequential layout with LPWStr strings mirrors the native DOC_INFO_1W. pOutputFile is left
    /// null so output goes to the printer's port, not a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDataType;
    }

    /// <summary>
    /// PRINTER_INFO_2 layout; only Status is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        /// <summary>
        /// Field order and types must match the native PRINTER_INFO_2W exactly. Removing or
        /// reordering any field ahead of Status would shift the offset that Status is read from.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pServerName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pShareName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPortName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDriverName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pComment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pLocation;
        public IntPtr pDevMode;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pSepFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pPrintProcessor;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDatatype;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        /// <summary>
        /// This is the bit field that ThrowIfPrinterNotReady tests against BadStatusMask.
        /// </summary>
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    #endregion
}
