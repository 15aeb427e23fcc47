using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services.Printer;

/// <summary>
/// IPrinterTransport over LPD (RFC 1179), usually on port 515.
/// A job is the receive-job exchange on a fresh connection: announce the queue, send a
/// control file, then the document bytes. Unlike raw 9100, LPD answers each step with an
/// ack byte, so a success means the queue accepted the job, though it still does not
/// confirm that the receipt was printed.
/// </summary>
public sealed class LpdPrinterTransport : IPrinterTransport, IDisposable, IJobPrinterTransport
{
    // Bounds the whole job, from the first command through the ack of the data block.
    // The watchdog beneath it (NetworkIo.RunWithWatchdogAsync) makes sure the transport
    // task always completes.
    public const int JobTimeoutMs = 8000;
    /// <summary>
    /// Starts at a tick-derived value in 0..1023, so job numbers do not begin at the same value on
    /// every launch. The counter is static and shared by all instances, hence the Interlocked
    /// increment below.
    /// </summary>
    private static int _jobCounter = Environment.TickCount & 0x3FF;

    private readonly NetworkPrinterAddress _address;
    /// <summary>
    /// Connection opened ahead of time by OpenAsync. The next WriteAsync takes it over; without
    /// one, WriteAsync connects itself.
    /// </summary>
    private TcpClient? _pending;
    private TcpClient? _active;
    private NetworkStream? _activeStream;

    public LpdPrinterTransport(NetworkPrinterAddress address)
    {
        _address = address;
    }

    public NetworkPrinterAddress Address => _address;

    public async Task OpenAsync(CancellationToken ct)
    {
        // A second OpenAsync before any write would otherwise leave the earlier connection open.
        _pending?.Dispose();
        _pending = await NetworkIo.ConnectAsync(_address, ct).ConfigureAwait(false);
    }

    public async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        // Taken and cleared before use, so each job runs on its own connection and a connection is
        // never handed to a second job.
        var client = _pending;
        _pending = null;
        if (client is null)
            client = await NetworkIo.ConnectAsync(_address, ct).ConfigureAwait(false);

        var sw = Stopwatch.StartNew();
        // Set before the watchdog starts so AbortActive can reach this socket from the timeout
        // path.
        _active = client;
        var ok = false;
        try
        {
            _activeStream = client.GetStream();
            var io = SendJobAsync(_activeStream, data);
            // False means the job timed out and the socket is already aborted. A caller cancel
            // throws OperationCanceledException from inside instead.
            if (!await NetworkIo.RunWithWatchdogAsync(io, JobTimeoutMs, ct, AbortActive).ConfigureAwait(false))
            {
                AppLogger.Warn("Printer",
                    $"Network '{_address}' LPD job watchdog fired after {sw.ElapsedMilliseconds}ms ({data.Length} bytes) — socket aborted");
                throw new InvalidOperationException(
                    $"Network printer {_address} did not accept data within {JobTimeoutMs}ms");
            }
            // WhenAny does not rethrow, so a failed step (rejected ack, closed connection) only
            // surfaces here.
            await io.ConfigureAwait(false);
            ok = true;
            AppLogger.Info("Printer",
                $"Network '{_address}' LPD job accepted: {data.Length} bytes in {sw.ElapsedMilliseconds}ms (server-acked, not print-confirmed)");
        }
        finally
        {
            // An orderly close sends FIN; every failure path aborts the socket instead.
            if (ok) CloseActive();
            else AbortActive();
        }
    }

    private async Task SendJobAsync(NetworkStream stream, byte[] data)
    {
        // Three-digit job number 000..999, e.g. counter 1234 gives "234". It names both files,
        // e.g. host "till1", job 7 gives "cfA007till1" and "dfA007till1".
        var job = Interlocked.Increment(ref _jobCounter) % 1000;
        var host = ClientHostName();
        var control = Encoding.ASCII.GetBytes($"H{host}\nPpos\nldfA{job:D3}{host}\n");

        // Order is fixed: queue announcement, then control file, then data file. Each step must be
        // acked with 0 before the next is sent.
        await CommandAsync(stream, $"\u0002{_address.LpdQueue}\n", "receive-job").ConfigureAwait(false);
        // The announced count is the byte length of the ASCII control file. It excludes the zero
        // octet that BlobAsync appends.
        await CommandAsync(stream, $"\u0002{control.Length} cfA{job:D3}{host}\n", "control-header").ConfigureAwait(false);
        await BlobAsync(stream, control, "control-file").ConfigureAwait(false);
        await CommandAsync(stream, $"\u0003{data.Length} dfA{job:D3}{host}\n", "data-header").ConfigureAwait(false);
        // Some servers close the connection after the last block instead of acking it.
        await BlobAsync(stream, data, "data-file", tolerateEof: true).ConfigureAwait(false);
    }

    // Sends one command line and reads the server's ack byte.
    private static async Task CommandAsync(NetworkStream stream, string line, string step)
    {
        var bytes = Encoding.ASCII.GetBytes(line);
        await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
        await ExpectAckAsync(stream, step).ConfigureAwait(false);
    }

    // Sends a file's bytes followed by the terminating zero octet, then reads the ack byte.
    private static async Task BlobAsync(NetworkStream stream, byte[] payload, string step, bool tolerateEof = false)
    {
        await stream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
        await stream.WriteAsync(new byte[1], 0, 1).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
        await ExpectAckAsync(stream, step, tolerateEof).ConfigureAwait(false);
    }

    private static async Task ExpectAckAsync(NetworkStream stream, string step, bool tolerateEof = false)
    {
        var ack = new byte[1];
        int read;
        try
        {
            // A zero-byte read means the server closed the connection.
            read = await stream.ReadAsync(ack, 0, 1).ConfigureAwait(false);
        }
        catch (IOException) when (tolerateEof)
        {
            // A reset after the last block counts the same as a closed connection.
            read = 0;
        }
        if (read == 0)
        {
            if (tolerateEof)
            {
                AppLogger.Info("Printer",
                    $"LPD server closed without final ack after {step} — treating as accepted");
                return;
            }
            throw new IOException($"LPD server closed the connection during {step}");
        }
        // Any nonzero ack byte is a refusal.
        if (ack[0] != 0)
            throw new IOException($"LPD server rejected {step} (ack={ack[0]}) — queue name may be wrong");
    }

    // RFC 1179 control-file identification: host name, restricted to [A-Za-z0-9-] and at
    // most 24 characters. Advisory only for a raw printer — nothing interprets the name.
    private static string ClientHostName()
    {
        string host;
        // Falls back to "pos" if the machine name cannot be read.
        try { host = Environment.MachineName; }
        catch { host = "pos"; }
        var sb = new StringBuilder();
        foreach (var ch in host)
        {
            // The 24-character limit counts only characters kept after filtering.
            if (sb.Length >= 24) break;
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '-')
                sb.Append(ch);
        }
        // A name with no allowed characters, e.g. only underscores, falls back to "pos".
        return sb.Length > 0 ? sb.ToString() : "pos";
    }

    public Task<bool> ProbeReachableAsync(CancellationToken ct)
    {
        // No LPD status probe — reachability shows up when a real job connects and fails.
        return Task.FromResult(false);
    }

    /// <summary>
    /// Can run twice for one failed job (watchdog, then finally). The second call finds both fields
    /// null and does nothing.
    /// </summary>
    private void AbortActive()
    {
        NetworkIo.Abort(_active, _activeStream);
        _active = null;
        _activeStream = null;
    }

    private void CloseActive()
    {
        // Exceptions are swallowed so closing after an acked job never turns it into a failure.
        try { _activeStream?.Close(); } catch { }
        try { _active?.Close(); } catch { }
        _active = null;
        _activeStream = null;
    }

    public void Dispose()
    {
        // An in-flight job is aborted, not closed, and an unused pending connection is released.
        AbortActive();
        try { _pending?.Close(); } catch { }
        _pending = null;
    }
}
