using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace welretec.Services.Auth;

/// <summary>
/// 세션 상실의 원인.
/// 모든 상실 경로가 같은 형상으로 실어 나르며, 실행 즉시 기술한다.
/// </summary>
/// <param name="Path">경로 구분 — <see cref="PathStartup"/> | <see cref="PathRecovery"/>.</param>
/// <param name="Step">원인을 낸 단계 — 상수 또는 <c>SessionStepException.Step</c>.</param>
/// <param name="Error">원인 예외(원인이 없으면 null).</param>
/// <param name="FirstError">2단계 실행에서 선행 단계가 낸 원인.</param>
/// <param name="Trigger">상실을 유발한 단계(있을 때만).</param>
public sealed record SessionLossReason(
    string Path,
    string Step,
    Exception? Error = null,
    Exception? FirstError = null,
    string? Trigger = null)
{
    /// <summary>기동 시 복원 경로.</summary>
    public const string PathStartup = "startup";

    /// <summary>세션 복구 경로.</summary>
    public const string PathRecovery = "recovery";

    /// <summary>
    /// CRITICAL telemetry <c>detail</c>로 보낼 구성 — <c>path</c>/<c>step</c>에 더해 원인 분류(<c>kind</c> 등)를 직접 싣는다.
    /// </summary>
    public Dictionary<string, object?> ToTelemetryDetail(long? processUptimeSec, long? bootUptimeSec)
    {
        // The detail always has path and step. Every other key appears only when it has a value,
        // so an absent key means "none" rather than a null entry.
        var detail = new Dictionary<string, object?>
        {
            ["path"] = Path,
            ["step"] = Step,
        };

        if (Trigger is not null)
        {
            detail["trigger"] = Trigger;
        }

        // The main cause gets bare keys (kind, exType, status). The earlier cause gets the same
        // names with a first prefix (firstKind, firstExType), so both fit in one flat dictionary.
        AddError(detail, "", Error);
        AddError(detail, "first", FirstError);

        // Uptimes are added only when the caller could measure them.
        if (processUptimeSec is { } up) detail["processUptimeSec"] = up;
        if (bootUptimeSec is { } boot) detail["bootUptimeSec"] = boot;

        return detail;
    }

    /// <summary>원인 예외 하나를 <c>{prefix}Kind</c>/<c>{prefix}ExType</c>/<c>{prefix}Status</c>/<c>{prefix}Error</c> 키로 낸다.</summary>
    private static void AddError(Dictionary<string, object?> d, string prefix, Exception? ex)
    {
        // null 이면 무엇도 싣지 않는다 — 원인 없음은 키 부재가 곧 값이다.
        if (ex is null)
        {
            return;
        }

        var c = Classify(ex);

        d[Key(prefix, "kind")] = c.Kind;
        d[Key(prefix, "exType")] = c.ExceptionType;
        if (c.Status is { } status) d[Key(prefix, "status")] = status;
        if (c.ErrorCode is not null) d[Key(prefix, "error")] = c.ErrorCode;
        if (c.CauseType is not null) d[Key(prefix, "causeExType")] = c.CauseType;
        if (c.SocketError is not null) d[Key(prefix, "socketError")] = c.SocketError;
    }

    /// <summary><c>first</c> + <c>kind</c> → <c>firstKind</c>. 접두어가 없으면 이름 그대로.</summary>
    private static string Key(string prefix, string name) =>
        prefix.Length == 0 ? name : prefix + char.ToUpperInvariant(name[0]) + name[1..];

    /// <summary>
    /// 한 예외의 원인 분류(<c>kind</c> + 상태 코드 + 오류 코드 + 내부 원인 타입 + 소켓 오류).
    /// </summary>
    internal static Classification Classify(Exception ex)
    {
        // AggregateException 은 내부 원인으로 펼친다 — 실제 원인이 기술에 나타나도록.
        if (ex is AggregateException ag && ag.InnerException is not null)
        {
            // Flatten merges nested aggregates, so the first real inner exception is classified.
            // Any further inner exceptions are not described.
            ex = ag.Flatten().InnerException ?? ag.InnerException;
        }

        // exType always names this outer exception, even when kind comes from a deeper cause;
        // causeExType names that cause. The HTTP cases below match only this outer exception, not
        // its inner chain.
        var exType = ex.GetType().Name;

        // (a) HTTP 계열: 서버가 응답한 경우.
        // 1) OIDC IdP 의 토큰 갱신 거부.
        if (ex is OidcTokenRefreshException oidc)
        {
            // The OAuth error text comes from the server's response body, so it is reported only
            // if it passes SanitizeOAuthError.
            return new Classification(
                "http",
                exType,
                oidc.StatusCode,
                SanitizeOAuthError(oidc.OAuthError));
        }

        // 2) BizPlatform 서버가 토큰을 거부.
        if (ex is BizPlatformAuthException bizAuth)
        {
            return new Classification(
                "http",
                exType,
                bizAuth.StatusCode,
                bizAuth.Code?.ToString());
        }

        if (ex is BizPlatformHttpException bizHttp)
        {
            return new Classification("http", exType, bizHttp.StatusCode, null);
        }

        // 3) "계정 연결 없음" — 401 로 보고한다.
        if (ex is NoLinkedBusinessAccountException)
        {
            // No response status exists here; 401 is a fixed value, not one received from a
            // server.
            return new Classification("http", exType, 401, null);
        }

        // (b) 서버 응답 없이 원인 체인에서 판정되는 종류(파싱·취소·로컬 I/O·소켓·타임아웃).
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            // Leaf kinds are tried before HttpRequestException. An HttpRequestException wrapping a
            // SocketException gives "network", and one wrapping a local file error gives
            // "local_io". The first match from the outside in wins.
            var leaf = LeafKind(cur);
            if (leaf is not null)
            {
                // The socket error is searched over the whole chain, independently of which
                // exception gave the kind.
                return new Classification(leaf, exType, null, null, CauseType: CauseTypeOf(ex, cur), SocketError: FindSocketError(ex));
            }
        }

        // (c) 네트워크 — 체인 어딘가의 HttpRequestException.
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is HttpRequestException)
            {
                return new Classification("network", exType, null, null, CauseType: CauseTypeOf(ex, cur), SocketError: FindSocketError(ex));
            }
        }

        // There is no response and no recognised cause, so only kind and exType are reported.
        return new Classification("other", exType, null, null);
    }

    /// <summary>내부 예외가 따로 있을 때만 원인 타입을 싣는다(단일 예외는 <c>exType</c>과 같아 중복).</summary>
    private static string? CauseTypeOf(Exception outer, Exception cause) =>
        ReferenceEquals(outer, cause) ? null : cause.GetType().Name;

    /// <summary>원인 체인에서 <see cref="SocketException"/>의 오류 코드 이름을 꺼낸다.</summary>
    private static string? FindSocketError(Exception ex)
    {
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is SocketException se)
            {
                // The enum name, e.g. ConnectionRefused, keeps the value readable in telemetry.
                return se.SocketErrorCode.ToString();
            }
        }

        return null;
    }

    /// <summary>예외 하나가 속하는 원인 종류의 판정 — (b) 단계 전용.</summary>
    private static string? LeafKind(Exception e) => e switch
    {
        System.Text.Json.JsonException => "parse",
        OperationCanceledException c => c.InnerException is TimeoutException ? "network" : "cancelled",
        AuthenticationException => "network",
        UnauthorizedAccessException => "local_io",
        CryptographicException => "local_io",
        IOException io => IsLocalFileError(io) ? "local_io" : "network",
        SocketException or TimeoutException => "network",
        _ => null,
    };

    /// <summary>
    /// 로컬 파일·핸들 I/O 오류 판정 — 파일 계열 예외 타입이거나 Win32 facility HRESULT.
    /// </summary>
    internal static bool IsLocalFileError(IOException io) =>
        io is FileNotFoundException or DirectoryNotFoundException or PathTooLongException
            or DriveNotFoundException or FileLoadException ||
        (io.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000);

    /// <summary>진단 로그 전용 사람용 기술 (<see cref="Classify"/> 의 문자열 렌더링).</summary>
    public static string Describe(Exception? ex)
    {
        if (ex is null)
        {
            // A missing cause renders as a dash rather than an empty field.
            return "-";
        }

        var c = Classify(ex);
        // Example output: "network/HttpRequestException cause=SocketException
        // socket=ConnectionRefused".
        var sb = new StringBuilder($"{c.Kind}/{c.ExceptionType}");
        if (c.CauseType is not null)
        {
            sb.Append($" cause={c.CauseType}");
        }

        if (c.SocketError is not null)
        {
            sb.Append($" socket={c.SocketError}");
        }

        if (c.Status is { } status)
        {
            sb.Append($" status={status}");
        }

        if (c.ErrorCode is not null)
        {
            sb.Append($" error={c.ErrorCode}");
        }

        return sb.ToString();
    }

    /// <summary>OAuth <c>error</c> 코드 화이트리스트 필터(<c>[a-z_]{1,40}</c> 전체 일치만 통과).</summary>
    internal static string? SanitizeOAuthError(string? error) =>
        error is not null && OAuthErrorCode.IsMatch(error) ? error : null;

    // 앵커를 명시해 전체 문자열이 일치할 때만 오류 코드로 통과시킨다.
    private static readonly Regex OAuthErrorCode = new(@"\A[a-z_]{1,40}\z", RegexOptions.Compiled);

    /// <summary>
    /// 예외 하나의 원인 분류 결과 — 종류, 예외 타입명, 상태 코드, 오류 코드, 내부 원인 타입명, 소켓 오류 코드 이름.
    /// </summary>
    internal readonly record struct Classification(
        string Kind, string ExceptionType, int? Status, string? ErrorCode,
        string? CauseType = null, string? SocketError = null);
}
