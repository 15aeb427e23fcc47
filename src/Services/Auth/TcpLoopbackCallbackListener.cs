using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;

namespace welretec.Services.Auth;

/// <summary>
/// OIDC 로그인 콜백을 받는 임시 TCP 루프백(127.0.0.1) 서버입니다.
/// 요청 줄만 단순 문자열로 파싱하며, HTTP 요청 줄이 아닌 연결은 400으로 닫고 계속 대기합니다.
/// </summary>
internal sealed partial class TcpLoopbackCallbackListener : IOidcCallbackListener
{
    // 요청 헤더 상한 — 그보다 큰 헤더는 콜백 요청으로 받지 않는다.
    private const int MaxHeaderBytes = 16 * 1024;

    // 연속 accept 실패 허용 횟수 — 이 횟수에 이르면 일시 실패로 보지 않는다.
    private const int MaxConsecutiveAcceptFailures = 5;

    // 연결 하나가 요청 헤더를 보내기까지 기다리는 시간.
    private static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(30);

    private readonly TcpListener _listener;
    private readonly TimeSpan _idleTimeout;
    /// <summary>
    /// Read only after the channel closes, to tell a faulted accept loop from an ordinary Close. It
    /// is volatile because AcceptAsync may run on another thread.
    /// </summary>
    private volatile Exception? _acceptLoopFault;
    /// <summary>
    /// 0 while open and 1 once Close has started. It is swapped atomically.
    /// </summary>
    private int _closed;

    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Unbounded, so writers never wait for a reader. Requests still unread at Close are disposed
    /// there.
    /// </summary>
    private readonly Channel<IOidcCallbackRequest> _requests = Channel.CreateUnbounded<IOidcCallbackRequest>();

    private TcpLoopbackCallbackListener(TcpListener listener, int port, TimeSpan idleTimeout)
    {
        _listener = listener;
        _idleTimeout = idleTimeout;
        Port = port;
        AcceptLoopAsync();
    }

    /// <summary>실제로 대기 중인 루프백 포트.</summary>
    public int Port { get; }

    public string Description => "tcp";

    /// <param name="port">127.0.0.1 루프백 포트. 0 이면 시스템이 고른 임시 포트로 바인딩한다.</param>
    public static TcpLoopbackCallbackListener Start(int port, TimeSpan? idleTimeout = null)
    {
        // ExclusiveAddressUse has to be set before Start, so it comes first.
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            // 다른 프로세스와 포트를 공유하지 않도록 배타적 사용을 요청한다.
            listener.ExclusiveAddressUse = true;
        }
        catch
        {
            // 플랫폼이 지원하지 않는 옵션이면 그대로 진행한다.
        }

        try
        {
            listener.Start();
        }
        catch
        {
            // Release the socket before rethrowing, e.g. when the port is already taken.
            try { listener.Stop(); } catch { /* ignored */ }

            throw;
        }

        // Port=0 으로 바인딩한 경우 실제 대기 포트를 읽는다.
        var localPort = ((IPEndPoint)listener.LocalEndpoint).Port;

        var timeout = idleTimeout ?? DefaultIdleTimeout;
        return new TcpLoopbackCallbackListener(listener, localPort, timeout);
    }

    /// <summary>
    /// 다음 콜백 요청을 기다린다. 리스너가 닫히면 <see cref="ObjectDisposedException"/>,
    /// 수락 루프가 예외로 끝났으면 그 예외를 원인으로 담은 <see cref="IOException"/>을 던진다.
    /// </summary>
    public async Task<IOidcCallbackRequest> AcceptAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _requests.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // Completion alone means Close was called. A recorded fault turns it into an
            // IOException with the fault as inner exception.
            var fault = _acceptLoopFault;
            if (fault is not null)
            {
                throw new IOException($"로그인 콜백 대기가 예기치 않게 종료되었습니다 ({fault.GetType().Name}: {fault.Message}). 다시 시도해 주세요.", fault);
            }

            throw new ObjectDisposedException(nameof(TcpLoopbackCallbackListener));
        }
    }

    /// <summary>리스너를 닫는다. 아직 꺼내지 않은 요청은 연결을 닫는다.</summary>
    public void Close()
    {
        // Close and Dispose may both be called, possibly from different threads; only the first
        // call does the work.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        // Cancel first, so handlers still reading a head stop and their errors go unlogged.
        _lifetime.Cancel();
        try
        {
            _listener.Stop();
        }
        catch
        {
            // 닫는 중 예외는 무시한다.
        }

        // Completing the writer wakes pending AcceptAsync calls with ChannelClosedException and
        // makes later TryWrite calls fail. A handler that finishes now therefore disposes its own
        // connection.
        _requests.Writer.TryComplete();
        // Requests nobody will take still own their connections; disposing them closes those
        // sockets.
        while (_requests.Reader.TryRead(out var leftover))
        {
            (leftover as IDisposable)?.Dispose();
        }

        try
        {
            _lifetime.Dispose();
        }
        catch
        {
            // 닫는 중 예외는 무시한다.
        }
    }

    public void Dispose() => Close();

    /// <summary>
    /// accept 실패가 일시적인지 판정한다 — 연속 실패 횟수가 상한 미만이고 중단(OperationAborted)이 아닌 소켓 오류일 때만.
    /// </summary>
    internal static bool IsTransientAcceptFailure(Exception ex, int consecutiveFailures)
    {
        // Counts 0 to 4 are transient, and the fifth consecutive failure is not. OperationAborted
        // is treated as the listener being stopped and is never transient.
        return consecutiveFailures < MaxConsecutiveAcceptFailures
               && ex is SocketException socketEx
               && socketEx.SocketErrorCode != SocketError.OperationAborted;
    }

    /// <summary>
    /// 연결을 받아 HandleConnectionAsync 에 넘긴다. 일시적인 accept 실패는 세어서 넘기고,
    /// 그 밖의 실패는 _acceptLoopFault 에 남긴 뒤 요청 채널을 닫는다.
    /// </summary>
    private async void AcceptLoopAsync()
    {
        // Close disposes _lifetime, so the token is read once up front.
        var token = _lifetime.Token;
        var consecutiveFailures = 0;
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested && IsTransientAcceptFailure(ex, consecutiveFailures))
                {
                    consecutiveFailures++;
                    AppLogger.Info("OIDC", $"tcp 콜백: accept 일시 실패 ({ex.GetType().Name}) — 계속 대기");
                    continue;
                }

                if (!token.IsCancellationRequested)
                {
                    _acceptLoopFault = ex;
                }

                _requests.Writer.TryComplete();
                return;
            }

            consecutiveFailures = 0;
            _ = HandleConnectionAsync(client, token);
        }
    }

    /// <summary>
    /// 연결 하나를 처리한다 — 요청 줄이 유효하면 채널에 넣고(연결은 요청이 소유), 아니면 400 으로 답하고 닫는다.
    /// </summary>
    private async Task HandleConnectionAsync(TcpClient client, CancellationToken cancellationToken)
    {
        try
        {
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One timer bounds both reading the head and writing the 400. A client that never
            // completes its head is dropped after the idle timeout, 30 s by default.
            idle.CancelAfter(_idleTimeout);
            var stream = client.GetStream();
            var head = await ReadHeadAsync(stream, idle.Token).ConfigureAwait(false);
            // A null head (peer closed, or no blank line within 16 KB) gets no response. Only a
            // complete head with an invalid request line gets 400.
            var parsed = head is null ? null : ParseRequestLine(FirstLine(head));
            if (parsed is null)
            {
                if (head is not null)
                {
                    AppLogger.Info("OIDC", "tcp 콜백: HTTP 요청줄이 아님 — 400 후 연결 종료");
                    await WriteAsync(stream, BuildResponse("400 Bad Request", null), idle.Token).ConfigureAwait(false);
                }
            }
            else if (_requests.Writer.TryWrite(new Request(client, parsed.Value.Item1, HttpUtility.ParseQueryString(parsed.Value.Item2))))
            {
                // The Request now owns the client, so the dispose below must be skipped.
                return;
            }
        }
        catch (Exception ex)
        {
            // During Close these errors are expected and are not logged.
            if (!cancellationToken.IsCancellationRequested)
            {
                AppLogger.Info("OIDC", $"tcp 콜백: 연결 폐기 ({ex.GetType().Name}) — 계속 대기");
            }
        }

        // Reached on every path where the connection was not handed to a Request, including
        // TryWrite failing after Close.
        client.Dispose();
    }
}
