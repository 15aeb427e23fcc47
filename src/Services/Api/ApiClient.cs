/*
 * Sends authenticated HTTPS requests for one account to the pickup-merchant base URL and turns
 * each response into a JsonDocument or an ApiException. Every verb takes the same path: it builds
 * fresh auth headers, calls RawHttpsClient, and on a non-success status first reports a possible
 * 401/403 through a throttled event, then throws. The throttle state is static, so all ApiClient
 * instances share one 30-second window for UnauthorizedDetected.
 */
using welretec.Models;
using welretec.Services.Auth;
using welretec.Services.Tls;
using System.Text.Json;

namespace welretec.Services.Api;

public class ApiClient
{
    public static string BaseUrl =>
        AppConfig.BizPlatformBaseUrl + "/pickup-merchant";

    private readonly AccountInfo _account;

    // REST 호출에서 401/403이 감지되면 알린다. 구독부가 토큰/계정 복구를 처리한다.
    public static event Action? UnauthorizedDetected;

    /// <summary>
    /// Only these two statuses raise the recovery signal; any other failure still throws
    /// ApiException but notifies no one.
    /// </summary>
    internal static bool NeedsAccountRecovery(int statusCode)
        => statusCode is 401 or 403;

    // 401이 여러 API 호출에서 동시에 터질 수 있어 30초 안의 중복 신호는 버린다.
    internal static bool ShouldRaiseUnauthorized(long nowTicks)
    {
        // The read, compare and compare-and-swap steps let concurrent callers that saw the same
        // last value race, and only the one whose swap still finds that value raises. Example: a
        // signal at T is raised, one at T+10s is dropped, and one at T+31s is raised again.
        long last = Interlocked.Read(ref _lastUnauthorizedTicks);
        if (nowTicks - last < UnauthorizedThrottleTicks)
            return false;
        return Interlocked.CompareExchange(ref _lastUnauthorizedTicks, nowTicks, last) == last;
    }

    // 스로틀 테스트 전용 — 다른 테스트가 찍어 둔 값을 비운다. 앱 동작에는 쓰지 않는다.
    internal static void ResetUnauthorizedThrottleForTest() => Interlocked.Exchange(ref _lastUnauthorizedTicks, 0);

    private static readonly long UnauthorizedThrottleTicks = TimeSpan.FromSeconds(30).Ticks;
    /// <summary>
    /// Starts at zero, so the first real UtcNow tick count is far past the window.
    /// </summary>
    private static long _lastUnauthorizedTicks;

    /// <summary>
    /// Runs before the throw, so subscribers hear about the status even if the caller catches the
    /// ApiException.
    /// </summary>
    private static void MaybeNotifyUnauthorized(int statusCode)
    {
        if (!NeedsAccountRecovery(statusCode))
            return;
        if (!ShouldRaiseUnauthorized(DateTime.UtcNow.Ticks))
            return;
        AppLogger.Warn("Api", $"REST {statusCode} 감지 — 토큰/계정 복구를 요청합니다");
        UnauthorizedDetected?.Invoke();
    }

    public ApiClient(AccountInfo account)
    {
        _account = account;
    }

    public async Task<JsonDocument> GetAsync(string path)
    {
        var resp = await RawHttpsClient.GetAsync(BaseUrl + path, AuthHeaders());
        if (!resp.IsSuccess)
        {
            MaybeNotifyUnauthorized(resp.StatusCode);
            throw new ApiException(path, resp.StatusCode, resp.Body);
        }
        // An empty success body makes Parse throw a JsonException here. POST, PUT and DELETE
        // substitute "{}" instead.
        return JsonDocument.Parse(resp.Body);
    }

    public async Task<JsonDocument> PostAsync(string path, object? body = null)
    {
        // Content-Type is added only when there is a body; a null body is passed on as a null json
        // string.
        var headers = AuthHeaders();
        string? json = null;
        if (body != null)
        {
            json = JsonSerializer.Serialize(body);
            headers["Content-Type"] = "application/json";
        }
        var resp = await RawHttpsClient.PostAsync(BaseUrl + path, headers, json);
        if (!resp.IsSuccess)
        {
            MaybeNotifyUnauthorized(resp.StatusCode);
            throw new ApiException(path, resp.StatusCode, resp.Body);
        }
        return string.IsNullOrEmpty(resp.Body) ? JsonDocument.Parse("{}") : JsonDocument.Parse(resp.Body);
    }

    public async Task<JsonDocument> PutAsync(string path, string jsonBody)
    {
        var headers = AuthHeaders();
        headers["Content-Type"] = "application/json";
        var resp = await RawHttpsClient.PutAsync(BaseUrl + path, headers, jsonBody);
        if (!resp.IsSuccess)
        {
            MaybeNotifyUnauthorized(resp.StatusCode);
            throw new ApiException(path, resp.StatusCode, resp.Body);
        }
        return string.IsNullOrEmpty(resp.Body) ? JsonDocument.Parse("{}") : JsonDocument.Parse(resp.Body);
    }

    public async Task<JsonDocument> DeleteAsync(string path)
    {
        var resp = await RawHttpsClient.DeleteAsync(BaseUrl + path, AuthHeaders());
        if (!resp.IsSuccess)
        {
            MaybeNotifyUnauthorized(resp.StatusCode);
            throw new ApiException(path, resp.StatusCode, resp.Body);
        }
        return string.IsNullOrEmpty(resp.Body) ? JsonDocument.Parse("{}") : JsonDocument.Parse(resp.Body);
    }

    /// <summary>
    /// A new dictionary is built per call, so PostAsync and PutAsync can add Content-Type without
    /// it reaching other requests, and the token and CurrentBaId are read from the account on each
    /// request.
    /// </summary>
    private Dictionary<string, string> AuthHeaders() => new()
    {
        ["X-BUSINESS-USER-TOKEN"] = _account.BusinessUserToken,
        ["Account-Type"] = "business_profile",
        ["Account-Id"] = _account.CurrentBaId.ToString(),
        ["X-Obnelor-Client-Type"] = "POS_PC",
        ["User-Agent"] = AppConfig.PosUserAgent,
    };
}

/// <summary>
/// The message holds only the path and status, so callers who need the server's error text must
/// read ResponseBody.
/// </summary>
public class ApiException : Exception
{
    public string Path { get; }
    public int StatusCode { get; }
    public string ResponseBody { get; }

    public ApiException(string path, int statusCode, string responseBody)
        : base($"API {path} failed ({statusCode})")
    {
        Path = path;
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }
}
