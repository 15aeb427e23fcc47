/*
 * Runs the OIDC authorization-code login with PKCE against a loopback redirect and then manages
 * the resulting tokens. AuthorizeAsync generates the PKCE pair and state, binds a callback
 * listener through SelectCallbackListenerAsync, opens the browser on the URL from
 * BuildAuthorizeUrl, and loops until ClassifyCallback accepts a request. The verifier and actual
 * redirect URI it stores are reused by ExchangeCodeAsync, so on one instance AuthorizeAsync must
 * come first. Refresh and revoke work from the tokens held in _tokens, or from one passed in.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Controls;
using welretec.Services.Browser;
using welretec.Services.Diagnostics;
using welretec.Services.Tls;

namespace welretec.Services.Auth;

public class OidcAuthService
{
    /// <summary>
    /// Set by AuthorizeAsync and sent as code_verifier by ExchangeCodeAsync; it stays empty until
    /// AuthorizeAsync runs.
    /// </summary>
    private string _codeVerifier = "";
    private TokenResponse? _tokens;

    public TokenResponse? Tokens => _tokens;
    /// <summary>
    /// Replaced with the port-specific URI once a listener is bound, because the token request must
    /// repeat the exact redirect_uri sent in the authorize request.
    /// </summary>
    private string _redirectUri = AppConfig.OidcRedirectUri;

    /// <summary>
    /// OIDC PKCE 인증 플로우.
    /// 1) 로컬 루프백 포트(빈 포트 우선, 실패 시 고정 포트 폴백)에 리스너 바인딩
    /// 2) 브라우저로 인증 URL 열기 (prompt=login 이면 기존 세션이 있어도 로그인 화면 강제)
    /// 3) 콜백 수신 → 비콜백 부수 요청(favicon 등)은 204 로 응답 후 계속 대기
    /// 4) authorization code 반환
    /// </summary>
    public async Task<string> AuthorizeAsync(CancellationToken cancellationToken = default, bool forceLogin = false)
    {
        var (verifier, challenge) = Pkce.Generate();
        _codeVerifier = verifier;
        var state = Guid.NewGuid().ToString("N");

        // The listener is bound before the URL is built because the redirect URI depends on the
        // port actually obtained, which may be OS-chosen.
        var listener = await StartCallbackListenerAsync();
        _redirectUri = AppConfig.OidcRedirectUriForPort(listener.Port);

        try
        {
            var authUrl = BuildAuthorizeUrl(
                AppConfig.OidcIssuer,
                AppConfig.OidcClientId,
                _redirectUri,
                AppConfig.OidcScope,
                state,
                Guid.NewGuid().ToString("N"),
                challenge,
                forceLogin);

            BrowserLauncher.Launch open = BrowserLauncher.OpenUrl(authUrl, true);
            Process? browserProcess = open.Process;
            string defaultBrowser = DefaultBrowserInfo.DescribeForLog(DefaultBrowserInfo.Detect());
            string processDesc;
            // Only the process handle is released here; disposing a Process object does not end
            // the browser.
            using (browserProcess)
            {
                processDesc = DescribeBrowserProcess(browserProcess);
            }
            AppLogger.Info(
                "OIDC",
                $"authorize 브라우저 오픈 완료 (기본 브라우저: {defaultBrowser}, 오픈 경로: {open.Description}, "
                + $"실행 프로세스: {processDesc}), 콜백 대기 시작 (redirect_uri={_redirectUri})");

            // 로그인 창에서 라우팅 중 잡음 콜백(favicon 등)이 섞여도 유효 콜백까지 계속 대기한다.
            CallbackResult callback;
            IOidcCallbackRequest request;
            NameValueCollection query;
            while (true)
            {
                // Cancellation is checked on each pass as well, so a cancel between two requests
                // ends the wait.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    request = await listener.AcceptAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    AppLogger.Info("OIDC", "콜백 대기 취소됨 (사용자 재시도 또는 취소)");
                    throw;
                }

                query = request.Query;
                var path = request.Path;
                // Only the presence of each parameter is logged, never its value, so the code and
                // state do not reach the log.
                bool hasCode = query.GetValues("code") != null;
                bool hasState = query.GetValues("state") != null;
                bool hasError = query.GetValues("error") != null;
                AppLogger.Info(
                    "OIDC",
                    $"콜백 loopback 수신: path={path}, has_code={(hasCode ? "true" : "false")}, "
                    + $"has_state={(hasState ? "true" : "false")}, has_error={(hasError ? "true" : "false")}");

                // The NameValueCollection indexer joins repeated values with commas, so a
                // parameter that appears twice reaches ClassifyCallback as one combined string.
                callback = ClassifyCallback(path, query["code"], query["state"], query["error"]);
                if (callback.IsCallback)
                {
                    break;
                }

                AppLogger.Info("OIDC", "부수 요청 무시(204): path=" + path);
                // Answering 204 lets the side request finish in the browser, and the loop goes
                // back to waiting on the same listener.
                request.RespondNoContent();
            }

            // 유효 콜백을 받은 뒤에만 비즈니스 사이트로 리디렉트 후 종료한다.
            request.RespondRedirect(AppConfig.ValnovexBusinessBaseUrl);
            AppLogger.Info("OIDC", "유효 콜백 수신 — 302 redirect 후 리스너 종료");

            // State is checked before error, so an error callback carrying the wrong state is
            // reported as a mismatch. The browser has already been redirected by this point,
            // whatever the outcome.
            if (callback.State != state)
            {
                throw new Exception("State mismatch - possible CSRF attack");
            }

            if (callback.Error != null)
            {
                throw new Exception($"Auth error: {callback.Error} - {query["error_description"]}");
            }

            // Code is non-null here: IsCallback means code or error was non-empty, and error was
            // ruled out just above.
            return callback.Code!;
        }
        finally
        {
            // Runs on every exit, including cancellation and the throws above; a dispose error is
            // swallowed so it cannot replace the exception already in flight.
            try { listener.Dispose(); }
            catch { /* ignore */ }
        }
    }
    /// <summary>포트 선택·바인딩 폴백을 수행하고, 재시도 지연을 주입받는 리스너 생성 진입점이다.</summary>
    private static Task<IOidcCallbackListener> StartCallbackListenerAsync()
    {
        // Wires in the real backends, the free-port probe and the configured settings;
        // SelectCallbackListenerAsync holds all the fallback order.
        return SelectCallbackListenerAsync(
            TryStartHttpSysListener,
            TryStartTcpListener,
            FindFreeLoopbackPort,
            AppConfig.OidcLoopbackAnyPort,
            AppConfig.OidcCallbackPorts);
    }

    /// <summary><paramref name="tryHttpSys"/>·<paramref name="tryTcp"/>·<paramref name="freePort"/>로 백엔드를, <paramref name="retryDelay"/>로 코어·고정 포트 전체 재시도 지연을 주입받는다.</summary>
    internal static async Task<IOidcCallbackListener> SelectCallbackListenerAsync(
        Func<int, ListenerAttempt> tryHttpSys,
        Func<int, ListenerAttempt> tryTcp,
        Func<int> freePort,
        bool anyPort,
        int[] fixedPorts,
        Func<Task>? retryDelay = null)
    {
        // One second by default; tests can pass a no-op so the retry passes run without waiting.
        retryDelay ??= () => Task.Delay(1000);
        int? httpSysError = null;

        // Order: http.sys on dynamic ports, http.sys on the fixed ports, TCP on port 0, TCP on the
        // fixed ports, then throw. With the defaults (anyPort true, fixed port 19876) that is at
        // most 6 http.sys and 3 TCP attempts, plus two delays.
        if (anyPort)
        {
            for (int i = 0; i < 4; i++)
            {
                // Each try asks freePort for a new port, so a port taken between probe and bind
                // costs one attempt rather than all four.
                ListenerAttempt attempt = tryHttpSys(freePort());
                if (attempt.Listener != null)
                {
                    return attempt.Listener;
                }
                // Keeps the http.sys error for the final exception, with access denied given
                // priority.
                UpdateHttpSysErrorPriority(attempt.ErrorCode, ref httpSysError);
            }

            AppLogger.Error("OIDC", "동적 포트 바인딩 실패 — 고정 포트로 폴백", null);
        }

        // 고정 포트는 2회 시도하며 1초 간격으로 재시도(일시적 바인딩 실패 대응).
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (attempt > 0)
            {
                // The delay comes only before the second pass, never before the first.
                await retryDelay();
            }
            foreach (int port in fixedPorts)
            {
                ListenerAttempt result = tryHttpSys(port);
                if (result.Listener != null)
                {
                    return result.Listener;
                }
                UpdateHttpSysErrorPriority(result.ErrorCode, ref httpSysError);
            }
        }

        AppLogger.Warn(
            "OIDC",
            "http.sys 리스너 전부 실패(native="
            + (httpSysError?.ToString() ?? "?")
            + ") — TCP loopback 리스너로 폴백 ("
            + ProcessPrivilege.DescribeForLog()
            + ")");
        // Tracked apart from the http.sys code; only the http.sys code decides which message the
        // exception carries.
        int? tcpError = null;

        // TCP 폴백은 먼저 OS 가 고르는 빈 포트(0)로 시도한다.
        {
            // Port 0 lets the OS choose, so the returned listener's Port must report the port
            // actually bound; AuthorizeAsync builds the redirect URI from it.
            ListenerAttempt result = tryTcp(0);
            if (result.Listener != null)
            {
                return result.Listener;
            }
            // A null code leaves the earlier value, so the last non-null socket error is the one
            // reported.
            tcpError = result.ErrorCode ?? tcpError;
        }

        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (attempt > 0)
            {
                await retryDelay();
            }
            foreach (int port in fixedPorts)
            {
                ListenerAttempt result = tryTcp(port);
                if (result.Listener != null)
                {
                    return result.Listener;
                }
                tcpError = result.ErrorCode ?? tcpError;
            }
        }

        // Reached only when every http.sys and TCP attempt failed; the socket error, if any,
        // becomes the inner exception.
        throw new OidcCallbackPortException(fixedPorts, httpSysError, tcpError is { } e ? new SocketException(e) : null!);
    }

    /// <summary>http.sys urlacl 으로 127.0.0.1 포트를 콜백 수신용으로 연다. 실패해도 throw 하지 않고 <see cref="ListenerAttempt.ErrorCode"/> 로 native 오류 코드를 실어 반환한다.</summary>
    private static ListenerAttempt TryStartHttpSysListener(int port)
    {
        try
        {
            // Only HttpListenerException is turned into a failed attempt; any other exception
            // propagates out of SelectCallbackListenerAsync.
            HttpSysCallbackListener listener = HttpSysCallbackListener.Start(port);
            AppLogger.Info("OIDC", $"Callback listener on 127.0.0.1:{port}");
            return new ListenerAttempt(listener);
        }
        catch (HttpListenerException ex)
        {
            AppLogger.Error("OIDC", $"Callback port {port} unavailable (native={ex.ErrorCode}): {ex.Message}", null);
            // This native code is the one later compared with
            // OidcCallbackPortException.AccessDenied.
            return new ListenerAttempt(null, ex.ErrorCode);
        }
    }

    /// <summary>일반 TCP loopback 리스너로 폴백한다(권한 없는 포트 예약 없이 바인딩). 실패 시 <see cref="ListenerAttempt.ErrorCode"/> 로 SocketException 코드를 반환한다.</summary>
    private static ListenerAttempt TryStartTcpListener(int port)
    {
        try
        {
            TcpLoopbackCallbackListener listener = TcpLoopbackCallbackListener.Start(port);
            AppLogger.Info("OIDC", $"Callback listener (tcp fallback) on 127.0.0.1:{port}");
            return new ListenerAttempt(listener);
        }
        catch (SocketException ex)
        {
            AppLogger.Error("OIDC", $"Callback port {port} unavailable for tcp (native={ex.NativeErrorCode}): {ex.Message}", null);
            // NativeErrorCode is the platform socket error, later wrapped back into a
            // SocketException for the final exception.
            return new ListenerAttempt(null, ex.NativeErrorCode);
        }
    }
    private static string DescribeBrowserProcess(Process? process)
    {
        if (process == null)
        {
            // No process handle is taken to mean an already running browser was reused; the text
            // is for the log only.
            return "핸들 없음(기존 브라우저 재사용 추정)";
        }

        try
        {
            // Reading the name or id can throw, for example once the process has exited, hence the
            // catch.
            return $"{process.ProcessName}(pid={process.Id})";
        }
        catch (Exception ex)
        {
            return "조회 실패(" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// OS 가 고른 빈 loopback 포트 번호를 조회한다(임시 TcpListener 로 바인딩 후 즉시 해제).
    /// </summary>
    internal static int FindFreeLoopbackPort()
    {
        // Binding port 0 makes the OS assign a free port, which is read back and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            // The port is free only at the moment of the probe; the caller binds to it afterwards.
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }

    /// <summary>
    /// 잡음 콜백(/favicon.ico 등)과 유효 콜백(code/state/error)을 구분한다.
    /// <see cref="CallbackResult.IsCallback"/>이 false면 204 후 계속 대기한다.
    /// </summary>
    public static CallbackResult ClassifyCallback(string path, string? code, string? state, string? error)
    {
        // OIDC 루프백은 code 또는 error를 포함한다. 경로만으로 콜백을 단정하지 않는다.
        bool isCallback = !string.IsNullOrEmpty(code) || !string.IsNullOrEmpty(error);
        // Empty code or error become null, so callers only test for null. Example: /favicon.ico
        // with no query gives IsCallback false; ?code=abc&state=s1 gives IsCallback true, Code
        // "abc", Error null.
        return new CallbackResult
        {
            IsCallback = isCallback,
            Code = string.IsNullOrEmpty(code) ? null : code,
            State = state,
            Error = string.IsNullOrEmpty(error) ? null : error,
        };
    }

    internal static string BuildAuthorizeUrl(
        string issuer,
        string clientId,
        string redirectUri,
        string scope,
        string state,
        string nonce,
        string codeChallenge,
        bool forceLogin)
    {
        // Only redirect_uri and scope are escaped, e.g. scope "openid offline_access" becomes
        // "openid%20offline_access"; state and nonce are 32-character hex GUIDs and the challenge
        // is base64url, none of which needs escaping.
        var url = $"{issuer}/authorize" +
            $"?response_type=code" +
            $"&client_id={clientId}" +
            $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
            $"&scope={Uri.EscapeDataString(scope)}" +
            $"&state={state}" +
            $"&nonce={nonce}" +
            $"&code_challenge={codeChallenge}" +
            $"&code_challenge_method=S256";
        if (forceLogin)
        {
            // 기존 IdP 세션이 있어도 계정 선택/로그인 화면을 띄운다(창 닫기 후 재로그인 시 필요).
            url += "&prompt=login";
        }
        return url;
    }

    public async Task<TokenResponse?> ExchangeCodeAsync(string code)
    {
        // redirect_uri and code_verifier must be the values from the preceding AuthorizeAsync on
        // this instance, or the token endpoint will reject the code.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = _redirectUri,
            ["client_id"] = AppConfig.OidcClientId,
            ["code_verifier"] = _codeVerifier,
        };

        HttpResponse response = await RawHttpsClient.PostFormAsync(AppConfig.OidcIssuer + "/oauth/token", form);
        if (!response.IsSuccess)
        {
            // Any non-success response throws with the server body in the message; _tokens is left
            // as it was.
            throw new Exception($"Token exchange failed: {response.Body}");
        }

        // Stored as the current tokens, so a later RefreshTokenAsync or RevokeTokenAsync can run
        // without an argument.
        _tokens = JsonSerializer.Deserialize<TokenResponse>(response.Body);
        return _tokens;
    }

    public async Task<TokenResponse?> RefreshTokenAsync(string? refreshToken = null)
    {
        // Precedence is the argument, then the stored refresh token, then an exception; no request
        // is sent without a token.
        var token = refreshToken ?? _tokens?.RefreshToken
            ?? throw new Exception("No refresh token available");

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = token,
            ["client_id"] = AppConfig.OidcClientId,
        };

        HttpResponse response = await RawHttpsClient.PostFormAsync(AppConfig.OidcIssuer + "/oauth/token", form);
        if (!response.IsSuccess)
        {
            // A dedicated exception that carries the status code and body, so callers can tell a
            // refused refresh apart from other failures.
            throw new OidcTokenRefreshException(response.StatusCode, response.Body);
        }

        var newTokens = JsonSerializer.Deserialize<TokenResponse>(response.Body)!;
        // 서버가 refresh_token을 재발급하지 않은 경우에도 기존 것을 유지
        if (string.IsNullOrEmpty(newTokens.RefreshToken))
        {
            // Example: the server returns only a new access token; the refresh token that was just
            // used is kept so the next refresh can still run.
            newTokens.RefreshToken = token;
        }
        _tokens = newTokens;
        return _tokens;
    }

    /// <summary>
    /// IdP refresh_token revoke (RFC 7009). 비가역 로그아웃 시 refresh_token까지 폐기.
    /// </summary>
    public async Task RevokeTokenAsync(string? refreshToken = null)
    {
        var token = refreshToken ?? _tokens?.RefreshToken;
        // With no token to revoke, the local tokens are still cleared and no request is made.
        if (string.IsNullOrEmpty(token))
        {
            _tokens = null;
            return;
        }

        var form = new Dictionary<string, string>
        {
            ["token"] = token,
            ["token_type_hint"] = "refresh_token",
            ["client_id"] = AppConfig.OidcClientId,
        };

        try
        {
            HttpResponse response = await RawHttpsClient.PostFormAsync(AppConfig.OidcIssuer + "/oauth/revoke", form);
            if (!response.IsSuccess)
            {
                throw new InvalidOperationException($"OIDC revoke failed (HTTP {response.StatusCode})");
            }
        }
        finally
        {
            // Local tokens are cleared even when the revoke request fails or throws; the failure
            // still propagates to the caller.
            _tokens = null;
        }
    }

    /// <summary>
    /// Restores tokens obtained some other way, so refresh and revoke can work from them.
    /// </summary>
    public void SetTokens(TokenResponse tokens)
    {
        _tokens = tokens;
    }

    /// <summary>
    /// Example: codes 32 then 5 leave 5; 5 then 183 still leave 5; a null code never changes the
    /// stored value.
    /// </summary>
    private static void UpdateHttpSysErrorPriority(int? code, ref int? stored)
    {
        // 5(접근 거부)가 한 번 기록되면 이후 다른 오류 코드로 덮어쓰지 않고 보존한다.
        if (code is { } c && stored != OidcCallbackPortException.AccessDenied)
        {
            stored = c;
        }
    }

    /// <summary>
    /// Result of ClassifyCallback; when IsCallback is true, Code or Error is non-null.
    /// </summary>
    public readonly struct CallbackResult
    {
        public bool IsCallback { get; init; }
        public string? Code { get; init; }
        public string? State { get; init; }
        public string? Error { get; init; }
    }
}

/// <summary>한 번의 리스너 바인딩 시도 결과와, 실패했다면 네이티브 오류 코드다. 성공하면 ErrorCode 는 null.</summary>
internal readonly record struct ListenerAttempt(IOidcCallbackListener? Listener, int? ErrorCode = null);

/// <summary>OIDC 루프백 콜백을 받는 리스너 포트(들) 확보에 실패했을 때 던지는 예외.</summary>
public sealed class OidcCallbackPortException : Exception
{
    /// <summary>http.sys 마지막 바인딩 오류: 5 = ERROR_ACCESS_DENIED (Windows가 해당 포트에 대한 http.sys listen 권한을 거부). 해결에는 관리자 권한 실행이 필요.</summary>
    public const int AccessDenied = 5;

    /// <summary>
    /// Exposed so callers can check for AccessDenied without parsing the message.
    /// </summary>
    public int? HttpSysErrorCode { get; }

    /// <summary>
    /// Used when no http.sys code is known; the message then falls into the general branch.
    /// </summary>
    public OidcCallbackPortException(int[] ports, Exception inner)
        : this(ports, null, inner)
    {
    }

    public OidcCallbackPortException(int[] ports, int? httpSysErrorCode, Exception inner)
        : base(BuildMessage(ports, httpSysErrorCode), inner)
    {
        HttpSysErrorCode = httpSysErrorCode;
    }

    private static string BuildMessage(int[] ports, int? code)
    {
        var portList = string.Join(", ", ports);
        // A constant pattern match, so a null code falls through to the general message.
        if (code is AccessDenied)
        {
            return $"로그인 콜백 포트({portList})를 열 수 없습니다 (Windows 가 권한을 거부, 오류 {code}). "
                + "파인트리 POS 를 '관리자 권한으로 실행' 한 뒤 다시 시도하거나 IT 담당자에게 문의하세요.";
        }

        // The error suffix is left out when no code was recorded.
        var detail = code is { } c ? $" (오류 {c})" : "";
        return $"로그인 콜백 포트({portList})를 열 수 없습니다{detail}. "
            + "보안 프로그램(예: MaEPSBroker 등 문서보안 에이전트)이 해당 포트를 사용 중일 수 있습니다. "
            + "그 프로그램을 종료한 뒤 다시 시도하거나 IT 담당자에게 문의하세요.";
    }
}
