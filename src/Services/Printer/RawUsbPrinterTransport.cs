/*
 * Parses `rawusb:` printer names into a vendor id, a product id and an optional port, and writes
 * print data straight to the matching usbprint device handle. OpenAsync enumerates the connected
 * devices, picks one of the same model (on the named port, if one is given) and opens it
 * write-only, so it must run before WriteAsync. WriteAsync hands the bytes to a one-shot
 * WriterThread and races it against a 5000 ms delay. On a timeout or a caller cancel,
 * CancelAndWait keeps cancelling the blocked write until the thread exits, and the shared handle
 * is cleared, so a later write needs a new OpenAsync.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace welretec.Services.Printer;

/// <summary>
/// Parsed form of a <c>rawusb:</c> printer name
/// (<c>rawusb:VID_0416&amp;PID_5011[#COM4]</c>). The optional port suffix pins one
/// specific device when several printers share a vendor/product id.
/// </summary>
public readonly record struct RawUsbDeviceId(ushort VendorId, ushort ProductId, string? Port = null)
{
    public const string Prefix = "rawusb:";

    /// <summary>
    /// Finds the first `vid_XXXX&amp;pid_XXXX` pair anywhere in the text, so a full device
    /// interface path matches as well as a bare id; each id must be exactly four hex digits.
    /// </summary>
    private static readonly Regex VidPid = new(
        @"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Example: " RAWUSB:VID_0416&amp;PID_5011#com4 " is trimmed and the prefix is stripped
    /// case-insensitively; the port is "com4", uppercased to COM4, with VID 0x0416 and PID 0x5011.
    /// It returns false, with id left at default, for blank input, a missing prefix or no vid/pid
    /// match.
    /// </summary>
    public static bool TryParse(string name, out RawUsbDeviceId id)
    {
        id = default;
        if (string.IsNullOrWhiteSpace(name)) return false;
        var s = name.Trim();
        if (!s.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var rest = s.Substring(Prefix.Length);

        string? port = null;
        // Only the first '#' splits the text, so any later '#' stays part of the port; a '#' with
        // nothing after it gives a null Port.
        var hash = rest.IndexOf('#');
        if (hash >= 0)
        {
            port = rest.Substring(hash + 1).Trim();
            rest = rest.Substring(0, hash);
            if (port.Length == 0) port = null;
        }
        if (!TryFromDevicePath(rest, out id)) return false;
        id = id with { Port = port?.ToUpperInvariant() };
        return true;
    }

    public static bool TryFromDevicePath(string? path, out RawUsbDeviceId id)
    {
        id = default;
        if (string.IsNullOrWhiteSpace(path)) return false;
        var m = VidPid.Match(path);
        if (!m.Success) return false;
        // Four hex digits never exceed 0xFFFF, so the ushort conversion cannot overflow.
        id = new RawUsbDeviceId(Convert.ToUInt16(m.Groups[1].Value, 16), Convert.ToUInt16(m.Groups[2].Value, 16));
        return true;
    }

    /// <summary>
    /// A null name reaches TryParse and fails its blank check, so this returns false rather than
    /// throwing.
    /// </summary>
    public static bool IsRawUsbName(string? name) => TryParse(name!, out _);

    /// <summary>
    /// Port is ignored, so devices of one model on different ports all count as candidates in
    /// OpenAsync.
    /// </summary>
    public bool SameModel(RawUsbDeviceId other)
        => VendorId == other.VendorId && ProductId == other.ProductId;

    /// <summary>
    /// Produces the form TryParse accepts: uppercase four-digit hex, with "#port" only when a port
    /// is set.
    /// </summary>
    public override string ToString()
        => $"{Prefix}VID_{VendorId:X4}&PID_{ProductId:X4}{(Port == null ? "" : "#" + Port)}";
}

/// <summary>
/// Transport straight to a <c>usbprint</c>-family device node — no Spooler DLL calls at
/// all.
/// The device is opened write-only and synchronously, held while the transport is in
/// use, and closed on <see cref="Dispose"/>.
/// </summary>
public sealed class RawUsbPrinterTransport : IPrinterTransport, IDisposable
{
    /// <summary>
    /// Applies to the whole buffer passed to one WriteAsync call, not to each chunk.
    /// </summary>
    public const int WriteTimeoutMs = 5000;
    private const int ChunkSize = 4096;

    private readonly string _name;
    private SafeFileHandle? _handle;

    public RawUsbPrinterTransport(string name)
    {
        _name = name;
    }

    public Task OpenAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            throw new NotSupportedException("Raw USB printing is only supported on Windows.");

        if (!RawUsbDeviceId.TryParse(_name, out var id))
            throw new InvalidOperationException($"Invalid raw USB printer name '{_name}'");

        // With a port, only a device on that exact port qualifies; without one, the first
        // enumerated device of the same model is used.
        var candidates = UsbPrintDeviceEnumerator.Enumerate().Where(d => d.Id.SameModel(id)).ToList();
        var device = id.Port != null
            ? candidates.FirstOrDefault(d => string.Equals(d.PortName, id.Port, StringComparison.OrdinalIgnoreCase))
            : candidates.FirstOrDefault();
        if (device == null)
            throw new InvalidOperationException(
                $"USB printer {id} is not connected (no usbprint device with this VID/PID{(id.Port != null ? " on " + id.Port : "")})",
                new Win32Exception(2, "device not found"));
        if (id.Port == null && candidates.Count > 1)
        {
            AppLogger.Warn("Printer",
                $"Raw USB '{id}' — 같은 기종이 {candidates.Count}대라 첫 장치({device.PortName ?? "?"})로 출력. " +
                "슬롯 이름에 포트를 붙여 구분하세요.");
        }

        // No FILE_FLAG_OVERLAPPED: writes are synchronous and the watchdog unblocks
        // them with CancelSynchronousIo.
        var handle = CreateFile(device.DevicePath, GENERIC_WRITE,
            FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero,
            OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // Read before Dispose, because later native calls could overwrite the thread's last
            // error.
            var err = Marshal.GetLastWin32Error();
            handle.Dispose();
            // A sharing violation (32) is reported as access denied (5).
            throw new InvalidOperationException(
                $"Failed to open USB printer {id} ({device.DevicePath}); win32={err}",
                new Win32Exception(err == 32 ? 5 : err));
        }
        // Kept until Dispose or until a write times out or is cancelled.
        _handle = handle;
        AppLogger.Info("Printer", $"Raw USB '{id}' opened ({device.Label}, port={device.PortName ?? "?"})");
        return Task.CompletedTask;
    }

    public async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        // Blocking WriteFile chunk loop with a self-contained watchdog: a
        // dedicated thread writes the chunks while we race it against a timer, and a
        // stalled device gets CancelSynchronousIo so no receipt ever hangs the app.
        var handle = _handle ?? throw new InvalidOperationException("USB printer is not open");

        var sw = Stopwatch.StartNew();
        var writer = new WriterThread(handle, data, _name);
        writer.Start();
        using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The delay is linked to the caller's token, so a caller cancel also ends the race early
        // and takes the failure branch below.
        var delay = Task.Delay(WriteTimeoutMs, delayCts.Token);
        var finished = await Task.WhenAny(writer.Completion, delay).ConfigureAwait(false);
        if (ReferenceEquals(finished, writer.Completion))
        {
            // Stops the timer; awaiting Completion rethrows any error from the writer thread, such
            // as a failed WriteFile or a zero-byte write, and the handle stays open.
            delayCts.Cancel();
            await writer.Completion.ConfigureAwait(false);
            AppLogger.Info("Printer", $"Raw USB '{_name}' wrote {data.Length} bytes in {sw.ElapsedMilliseconds}ms");
            return;
        }

        // Checked after the race to tell a caller cancel apart from the watchdog firing.
        var callerStopped = ct.IsCancellationRequested;
        AppLogger.Warn("Printer", callerStopped
            ? $"Raw USB '{_name}' write cancelled by caller after {sw.ElapsedMilliseconds}ms"
            : $"Raw USB '{_name}' write watchdog fired after {sw.ElapsedMilliseconds}ms ({data.Length} bytes)");
        var stopped = writer.CancelAndWait(TimeSpan.FromSeconds(2));
        if (!stopped)
            AppLogger.Error("Printer", $"Raw USB '{_name}' writer thread did not exit after cancel — device handle leaks until app restart");
        // Cleared on both failure paths, so further writes fail with "not open" until the
        // transport is reopened.
        _handle = null;
        // Closing a handle some thread is still blocked in is not guaranteed to unblock
        // a synchronous I/O — the cancel above is the release. Close only once the
        // writer is actually gone.
        try { if (stopped) handle.Dispose(); } catch { }
        // A caller cancel surfaces as OperationCanceledException; otherwise the timeout surfaces
        // as InvalidOperationException.
        if (callerStopped) ct.ThrowIfCancellationRequested();
        throw new InvalidOperationException($"USB printer {_name} did not accept data within {WriteTimeoutMs}ms");
    }

    /// <summary>
    /// No reachability probe is made for raw USB; the result is always false.
    /// </summary>
    public Task<bool> ProbeReachableAsync(CancellationToken ct) => Task.FromResult(false);

    /// <summary>
    /// Nulling the field makes a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        try { _handle?.Dispose(); } catch { }
        _handle = null;
    }

    /// <summary>
    /// Runs one WriteAsync's chunk loop on its own thread, so a blocking WriteFile can be cancelled
    /// from outside.
    /// </summary>
    private sealed class WriterThread
    {
        private readonly SafeFileHandle _handle;
        private readonly byte[] _data;
        private readonly string _name;
        private readonly Thread _thread;
        /// <summary>
        /// Recorded on the writer thread itself so SendCancel can open that thread; it stays 0
        /// until Run starts.
        /// </summary>
        private uint _threadId;
        /// <summary>
        /// 1 only while Run is in its try block, so cancels are sent only while a write can be
        /// pending.
        /// </summary>
        private int _running;
        private volatile bool _cancelRequested;
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Completion does not resume on the
        /// writer thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly ManualResetEventSlim _started = new(false);

        public WriterThread(SafeFileHandle handle, byte[] data, string name)
        {
            _handle = handle;
            _data = data;
            _name = name;
            // Background, so a write stuck in the driver cannot keep the process alive at exit.
            _thread = new Thread(Run) { IsBackground = true, Name = "rawusb-write" };
        }

        public Task Completion => _tcs.Task;

        public void Start() => _thread.Start();

        private void Run()
        {
            try
            {
                _threadId = GetCurrentThreadId();
                Volatile.Write(ref _running, 1);
                // Tells CancelAndWait that _threadId is now valid.
                _started.Set();

                var total = _data.Length;
                var offset = 0;
                while (offset < total)
                {
                    // Catches a cancel that lands between chunks, when there is no pending I/O for
                    // CancelSynchronousIo to abort.
                    if (_cancelRequested)
                        throw new TimeoutException($"USB printer {_name} write aborted (watchdog)");
                    // Example: 10000 bytes are written as chunks of 4096, 4096 and 1808.
                    var chunkLen = Math.Min(ChunkSize, total - offset);
                    var chunk = new byte[chunkLen];
                    Buffer.BlockCopy(_data, offset, chunk, 0, chunkLen);
                    if (!WriteFile(_handle, chunk, chunkLen, out var written, IntPtr.Zero))
                    {
                        var err = Marshal.GetLastWin32Error();
                        // An I/O aborted by CancelSynchronousIo is reported as a watchdog timeout;
                        // any other error keeps its Win32 code.
                        throw err == ERROR_OPERATION_ABORTED
                            ? new TimeoutException($"USB printer {_name} write aborted (watchdog)")
                            : new InvalidOperationException(
                                $"WriteFile to USB printer {_name} failed; win32={err}",
                                new Win32Exception(err));
                    }
                    // Without this check, a zero-byte write would never advance offset and the
                    // loop would spin forever.
                    if (written <= 0)
                        throw new InvalidOperationException($"WriteFile to USB printer {_name} wrote 0 bytes");
                    // After a partial write, the next chunk starts at the first unwritten byte.
                    offset += written;
                }
                _tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                _tcs.TrySetException(ex);
            }
            finally
            {
                Volatile.Write(ref _running, 0);
                // Also set here, so CancelAndWait stops waiting at once if Run failed before its
                // first Set.
                _started.Set();
            }
        }

        public bool CancelAndWait(TimeSpan wait)
        {
            // Waits up to 500 ms for the thread id to be recorded; if that time passes, the cancel
            // proceeds anyway.
            _started.Wait(TimeSpan.FromMilliseconds(500));

            _cancelRequested = true;
            var sw = Stopwatch.StartNew();
            bool joined;
            // The cancel is resent every 200 ms, because one CancelSynchronousIo only aborts an
            // I/O that is already pending and can fall between two chunks.
            do
            {
                if (Volatile.Read(ref _running) == 1)
                    SendCancel();
                joined = _thread.Join(TimeSpan.FromMilliseconds(200));
            }
            while (!joined && sw.Elapsed < wait);
            if (joined)
            {
                // The event is disposed only after the thread has exited; otherwise the Set in
                // Run's finally block could hit a disposed event.
                _started.Dispose();
                // Reads the exception of a faulted Completion that nobody awaits, so it is not
                // reported as unobserved.
                Completion.ContinueWith(t => t.Exception,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            }
            return joined;
        }

        private void SendCancel()
        {
            if (!OperatingSystem.IsWindows() || _threadId == 0) return;
            // CancelSynchronousIo needs a thread handle opened with THREAD_TERMINATE access.
            var thread = OpenThread(THREAD_TERMINATE, false, _threadId);
            if (thread == IntPtr.Zero) return;
            try { CancelSynchronousIo(thread); }
            finally { CloseHandle(thread); }
        }
    }

    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    private const uint THREAD_TERMINATE = 0x0001;
    private const int ERROR_OPERATION_ABORTED = 995;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess,
        uint shareMode, IntPtr securityAttributes, uint creationDisposition,
        uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle handle, byte[] buffer, int bytesToWrite,
        out int bytesWritten, IntPtr overlapped);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenThread(uint desiredAccess, bool inheritHandle, uint threadId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelSynchronousIo(IntPtr thread);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
