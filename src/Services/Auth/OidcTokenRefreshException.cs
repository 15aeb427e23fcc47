using System;
using System.Text.Json;

namespace welretec.Services.Auth;

/// <summary>
/// OIDC IdP 가 토큰 갱신을 2xx 가 아닌 상태로 거부한 경우. 응답 본문의 OAuth <c>error</c> 값을 함께 보관한다.
/// </summary>
public class OidcTokenRefreshException : Exception
{
    public int StatusCode { get; }

    public string? OAuthError { get; }

    /// <summary>
    /// The message carries the full response body. Classification uses only StatusCode and
    /// OAuthError, never the message.
    /// </summary>
    public OidcTokenRefreshException(int statusCode, string responseBody)
        : base("Token refresh failed: " + responseBody)
    {
        StatusCode = statusCode;
        OAuthError = ParseOAuthError(responseBody);
    }

    /// <summary>응답 본문이 JSON 객체이고 <c>error</c> 가 문자열이면 그 값을, 아니면 null 을 돌려준다.</summary>
    internal static string? ParseOAuthError(string? body)
    {
        // Blank bodies, non-JSON text, a non-object root, or a missing or non-string error all
        // yield null.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String)
            {
                return error.GetString();
            }
        }
        catch (JsonException)
        {
            // 본문이 JSON 이 아니면 오류 코드 없음으로 취급한다.
        }

        return null;
    }
}
