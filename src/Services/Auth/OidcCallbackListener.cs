/*
 * Puts the loopback callback behind two interfaces: a listener bound to a port that yields
 * requests, and a single request that exposes its path and query and is answered once.
 * HttpSysCallbackListener implements them over HttpListener on 127.0.0.1. Start closes the
 * listener again if it fails to start. AcceptAsync waits for one request at a time, and cancelling
 * it closes the listener, so the instance cannot accept again. Each Request wraps one context and
 * sends its response by setting the status and closing.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace welretec.Services.Auth;

/// <summary>
/// OIDC loopback 콜백 수신. <see cref="HttpListener"/>는 urlacl 미등록 시 Access Denied 로 실패할 수 있어,
/// 일반 TCP <c>Socket</c> 리스너와 같은 인터페이스로 다룬다.
/// </summary>
public interface IOidcCallbackListener : IDisposable
{
    int Port { get; }
    string Description { get; }
    Task<IOidcCallbackRequest> AcceptAsync(CancellationToken cancellationToken);
    void Close();
}

public interface IOidcCallbackRequest
{
    string Path { get; }
    NameValueCollection Query { get; }
    void RespondNoContent();
    void RespondRedirect(string location);
}

/// <summary>Windows http.sys(urlacl) 기반 리스너 (관리자 권한 또는 urlacl 예약 필요).</summary>
internal sealed class HttpSysCallbackListener : IOidcCallbackListener
{
    private readonly HttpListener _listener;

    private HttpSysCallbackListener(HttpListener listener, int port)
    {
        _listener = listener;
        Port = port;
    }

    public int Port { get; }
    public string Description => "http.sys";

    public static HttpSysCallbackListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try
        {
            listener.Start();
        }
        catch
        {
            // The failed listener is released before the original exception is rethrown, so the
            // caller receives only the start error.
            try { listener.Close(); } catch { /* ignore */ }
            throw;
        }
        return new HttpSysCallbackListener(listener, port);
    }

    public async Task<IOidcCallbackRequest> AcceptAsync(CancellationToken cancellationToken)
    {
        // GetContextAsync takes no token, so the wait is made cancellable with WaitAsync instead.
        Task<HttpListenerContext> getContext = _listener.GetContextAsync();
        try
        {
            HttpListenerContext context = await getContext.WaitAsync(cancellationToken);
            return new Request(context);
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            // Closing the listener ends the pending GetContextAsync, which cannot otherwise be
            // stopped.
            try { _listener.Close(); } catch { /* ignore */ }
            // Reads the abandoned task's exception so it is not left unobserved after the listener
            // closes.
            getContext.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
            // Whatever was caught, the caller sees a plain cancellation tied to its own token.
            throw new OperationCanceledException(cancellationToken);
        }
    }

    public void Close()
    {
        try
        {
            _listener.Stop();
            _listener.Close();
        }
        catch
        {
            // Ignore close errors.
        }
    }

    public void Dispose()
    {
        Close();
    }

    private sealed class Request : IOidcCallbackRequest
    {
        private readonly HttpListenerContext _context;

        public Request(HttpListenerContext context)
        {
            _context = context;
            // Falls back to "/" when the request has no parsed URL.
            Path = context.Request.Url?.AbsolutePath ?? "/";
            Query = context.Request.QueryString;
        }

        public string Path { get; }
        public NameValueCollection Query { get; }

        public void RespondNoContent()
        {
            HttpListenerResponse response = _context.Response;
            // The status must be set before Close, which is what sends the response.
            response.StatusCode = 204;
            try
            {
                response.Close();
            }
            catch
            {
                // Ignore close errors.
            }
        }

        public void RespondRedirect(string location)
        {
            HttpListenerResponse response = _context.Response;
            response.StatusCode = 302;
            // Sets the Location header to the given URL, which the browser follows.
            response.RedirectLocation = location;
            try
            {
                response.Close();
            }
            catch
            {
                // Ignore close errors.
            }
        }
    }
}
