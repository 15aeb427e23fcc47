using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services.Printer;

/// <summary>
/// Shared socket mechanics for the network transports (raw 9100, LPD 515, IPP 631): the
/// bounded connect and the abort-based socket watchdog. Both are protocol-independent —
/// the watchdog deliberately aborts the socket without orderly close (no FIN).
/// </summary>
internal static class NetworkIo
{
    // A LAN connect completes quickly when the host is reachable; 3s is generous.
    // TcpClient(host, port) without a timeout waits for the OS default, which can take
    // much longer.
    public const int ConnectTimeoutMs = 3000;

    // The parameterless TcpClient ctor creates a dual-stack IPv6 socket, which needs IPv6
    // enabled on the local stack; an IPv4 literal gets an IPv4 socket instead.
    public static async Task<TcpClient> ConnectAsync(NetworkPrinterAddress address, CancellationToken ct)
    {
        TcpClient client;
        // Only an IPv4 literal gets an IPv4-only socket. Hostnames go to the dual-stack socket and
        // its resolution.
        if (IPAddress.TryParse(address.Host, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
        {
            client = new TcpClient(AddressFamily.InterNetwork);
        }
        else
        {
            client = new TcpClient();
        }
        // Receipt + status bytes are tiny — Nagle adds up to 200ms of stall with zero
        // upside here.
        client.NoDelay = true;

        // Linked so that both the caller's token and the 3 s limit cancel the connect. The catch
        // filter below tells them apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeoutMs);
        var sw = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(address.Host, address.Port, timeout.Token).ConfigureAwait(false);
            AppLogger.Info("Printer", $"Network '{address}' connected in {sw.ElapsedMilliseconds}ms (local {client.Client.LocalEndPoint})");
            return client;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only for the time limit. A cancel by the caller passes the filter by and is
            // rethrown unchanged by the last catch.
            client.Dispose();
            AppLogger.Warn("Printer", $"Network '{address}' connect timeout after {sw.ElapsedMilliseconds}ms");
            throw new InvalidOperationException(
                $"Failed to connect to network printer {address}: timeout after {ConnectTimeoutMs}ms (no response — check power, LAN cable, same network)");
        }
        catch (SocketException ex)
        {
            client.Dispose();
            AppLogger.Warn("Printer", $"Network '{address}' connect failed after {sw.ElapsedMilliseconds}ms: {ex.SocketErrorCode}");
            throw new InvalidOperationException(
                $"Failed to connect to network printer {address}: {ex.SocketErrorCode} ({ex.Message})", ex);
        }
        catch
        {
            // Every failure path disposes the client before leaving, so a failed connect does not
            // keep a socket.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Matches on message text. It relies on SocketErrorCode's name being part of the message built
    /// in ConnectAsync, e.g. "...: ConnectionRefused (...)".
    /// </summary>
    public static bool IsConnectionRefused(string? error) =>
        error is not null && error.Contains("ConnectionRefused", StringComparison.OrdinalIgnoreCase);

    // A LAN peer that accepts the TCP connection but never drains bytes keeps the socket
    // open, so the I/O task would never finish on its own. On timeout or cancel the socket
    // is ABORTED — no orderly close, no FIN on the wire — which also unblocks the pending
    // operation instead of leaving it running against an open socket.
    public static async Task<bool> RunWithWatchdogAsync(
        Task io, int timeoutMs, CancellationToken ct, Action abort)
    {
        // Linked to ct so a caller cancel also ends the wait. That path then aborts and throws
        // below.
        using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var delay = Task.Delay(timeoutMs, delayCts.Token);
        // If both tasks are already complete, WhenAny returns the first argument, so a finished
        // job counts as success.
        if (await Task.WhenAny(io, delay).ConfigureAwait(false) == io)
        {
            // Releases the pending timer once the I/O has won.
            delayCts.Cancel();
            return true;
        }

        // Aborting the socket is what makes the blocked read or write fail, so io does finish
        // after this point.
        abort();
        // WhenAny does not observe faults from whichever task lost the race. Accessing the
        // exception keeps the resulting fault observed here instead of escalating as
        // unobserved later.
        io.ContinueWith(
            static t => _ = t.Exception,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        // Cancellation is reported as OperationCanceledException. Only a plain timeout returns
        // false.
        ct.ThrowIfCancellationRequested();
        return false;
    }

    public static void Abort(TcpClient? client, NetworkStream? stream)
    {
        // Client.Close(0) closes the socket without lingering; NetworkStream.Close
        // + TcpClient.Close follow so managed/OS handles are released. These may already be
        // disposed — catch every exception so release never throws.
        try { client?.Client?.Close(0); } catch { }
        try { stream?.Close(); } catch { }
        try { client?.Close(); } catch { }
    }
}
