namespace welretec.Services;

/// <summary>환경별 서버 URL과 OIDC 설정. 기본값은 Alpha(개발).</summary>
public static class AppConfig
{
    /// <summary>
    /// Changing this switches every environment-dependent URL below at once. Values read earlier
    /// are not updated.
    /// </summary>
    public static AppEnvironment Environment { get; set; } = AppEnvironment.Alpha;

    /// <summary>
    /// Uses the same port as OidcCallbackPorts. The sign-in flow builds its redirect URI from the
    /// bound port via OidcRedirectUriForPort.
    /// </summary>
    public const string OidcRedirectUri = "http://127.0.0.1:19876/callback";
    /// <summary>
    /// offline_access asks for a refresh token, which RefreshTokenAsync and RevokeTokenAsync rely
    /// on.
    /// </summary>
    public const string OidcScope = "openid offline_access";
    /// <summary>
    /// OIDC 콜백 수신 loopback 고정 포트. 동적 포트 바인딩이 실패하거나 꺼져 있을 때 사용한다.
    /// </summary>
    public static readonly int[] OidcCallbackPorts = new[] { 19876 };
    /// <summary>true 면 OS 가 고른 빈 포트로 먼저 바인딩을 시도하고, 실패 시 고정 포트로 폴백한다.</summary>
    public static readonly bool OidcLoopbackAnyPort = true;
    public const string PosGuideUrl = "https://valnovex.notion.site/POS-15928c3a9f8f81d18c75ddfa427906c9#15928c3a9f8f812f99c2d86640b3d093";

    /// <summary>로그 전송용 공유 비밀. 기본값은 빈 문자열이다.</summary>
    public static string PosLogSharedSecret { get; internal set; } = "";

    /// <summary>배포 마커 문자열을 해석한다(순수 함수). "Production"만 운영, 그 외(빈값/null/미해석)는 개발 기본값.</summary>
    public static AppEnvironment ResolveEnvironment(string? marker)
    {
        // Matching ignores case, so "production" also selects Production, but surrounding
        // whitespace does not.
        return string.Equals(marker, "Production", StringComparison.OrdinalIgnoreCase)
            ? AppEnvironment.Production
            : AppEnvironment.Alpha;
    }

    /// <summary>
    /// The environment variable POS_SERVER_URL (e.g. http://127.0.0.1:5080), read on each use. When
    /// set, every server URL below is built on it (sockets as ws://, wss:// for https); unset,
    /// the environment's hosts are used.
    /// </summary>
    public static string? ServerUrlOverride =>
        System.Environment.GetEnvironmentVariable("POS_SERVER_URL") is { Length: > 0 } url ? url.TrimEnd('/') : null;

    private static string? SocketUrlOverride => ServerUrlOverride is { } url ? "ws" + url.Substring(4) : null;

    public static string PosUserAgent => $"ObnelorPOS/{AppInfo.Version}";
    /// <summary>
    /// An enum value outside the listed cases, such as a cast integer, throws here, and the same
    /// holds for the other switches.
    /// </summary>
    public static string OidcIssuer => ServerUrlOverride is { } url ? url + "/internal-oidc" : Environment switch
    {
        AppEnvironment.Alpha => "https://accounts.alpha.valnovex.com/internal-oidc",
        AppEnvironment.Production => "https://accounts.valnovex.com/internal-oidc",
        _ => throw new ArgumentOutOfRangeException()
    };
    public static string OidcClientId => Environment switch
    {
        AppEnvironment.Alpha => "YOUR_ALPHA_OIDC_CLIENT_ID",
        AppEnvironment.Production => "YOUR_PRODUCTION_OIDC_CLIENT_ID",
        _ => throw new ArgumentOutOfRangeException()
    };
    public static string OidcRedirectUriForPort(int port) => $"http://127.0.0.1:{port}/callback";
    public static string BizPlatformBaseUrl => ServerUrlOverride is { } url ? url : Environment switch
    {
        AppEnvironment.Alpha => "https://business-gateway.alpha.valnovex.com",
        AppEnvironment.Production => "https://business-gateway.valnovex.com",
        _ => throw new ArgumentOutOfRangeException()
    };
    public static string LogReportUrl => $"{BizPlatformBaseUrl}/pickup-merchant/api/v1/pos/log-report";
    public static string LifecycleUrl => $"{BizPlatformBaseUrl}/pickup-merchant/api/v1/pos/lifecycle";
    public static string TelemetryUrl => $"{BizPlatformBaseUrl}/pickup-merchant/api/v1/pos/telemetry";
    public static string PosShutdownUrl => $"{BizPlatformBaseUrl}/pickup-merchant/api/v1/pos/shutdown";
    public static string BizPlatformSocketBaseUrl => SocketUrlOverride is { } url ? url : Environment switch
    {
        AppEnvironment.Alpha => "wss://business-gateway.alpha.valnovex.com",
        AppEnvironment.Production => "wss://business-gateway.valnovex.com",
        _ => throw new ArgumentOutOfRangeException()
    };
    public static string SocketServerBaseUrl => SocketUrlOverride is { } url ? url : Environment switch
    {
        AppEnvironment.Alpha => "wss://qr-order.alpha.kr.karrotmarket.com",
        AppEnvironment.Production => "wss://qr-order.kr.karrotmarket.com",
        _ => throw new ArgumentOutOfRangeException()
    };
    public static string ValnovexBusinessBaseUrl => ServerUrlOverride is { } url ? url : Environment switch
    {
        AppEnvironment.Alpha => "https://business.alpha.valnovex.com",
        AppEnvironment.Production => "https://business.valnovex.com",
        _ => throw new ArgumentOutOfRangeException()
    };
    /// <summary>
    /// 비즈니스 사이트의 메뉴 관리 URL.
    /// 형태: {ValnovexBusinessBaseUrl}/profile/{businessAccountId}/pickup/menu
    /// </summary>
    /// <param name="businessAccountId">비즈 계정 ID. 0 이하이면 폴백으로 <see cref="ValnovexBusinessBaseUrl"/>/profile 만 둔다.</param>
    public static string MenuManagementUrl(long businessAccountId)
    {
        // Example: 0 or -1 gives "{base}/profile", and 42 gives "{base}/profile/42/pickup/menu".
        if (businessAccountId <= 0)
        {
            return ValnovexBusinessBaseUrl + "/profile";
        }

        return $"{ValnovexBusinessBaseUrl}/profile/{businessAccountId}/pickup/menu";
    }

    /// <summary>
    /// 운영시간 편집 URL.
    /// </summary>
    public static string OperationTimeUrl(long businessAccountId)
    {
        // The id is inserted as given, including zero or negative values.
        return
            $"{BizProfileBaseUrl}/biz_accounts/{businessAccountId}/manager/home/update/operation_time/";
    }

    public static string BizProfileBaseUrl => ServerUrlOverride is { } url ? url : Environment switch
    {
        AppEnvironment.Alpha => "https://bizprofile.alpha.valnovex.com",
        AppEnvironment.Production => "https://bizprofile.valnovex.com",
        _ => throw new ArgumentOutOfRangeException()
    };
    public static string UpdateServerBaseUrl => ServerUrlOverride is { } url ? url + "/updates" : Environment switch
    {
        AppEnvironment.Alpha => "https://obnelor-pos-updates.alpha.valnovex.com",
        AppEnvironment.Production => "https://obnelor-pos-updates.valnovex.com",
        _ => throw new ArgumentOutOfRangeException()
    };
    // 프로세스 비트(64/32)로 업데이트 채널 폴더를 나눈다(/x64 | /x86).
    public static string UpdateChannelUrl => UpdateServerBaseUrl + "/" + (System.Environment.Is64BitProcess ? "x64" : "x86");

}
