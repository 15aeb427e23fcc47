using System;
using System.Text;
using System.Text.Json;

namespace welretec.Services.Auth;

/// <summary>
/// idToken(JWT)에서 클레임을 읽기만 하는 유틸. 서명 검증은 하지 않는다.
/// </summary>
public static class IdTokenClaims
{
    /// <summary>idToken의 sub 클레임. JWT 형식이 아니거나 파싱 실패면 null.
    /// 예외를 던지지 않아 호출처는 null 체크만으로 정상/예외 경로를 가른다.</summary>
    public static string? TryGetObnelorUserId(string? idToken)
    {
        if (string.IsNullOrEmpty(idToken)) return null;

        var parts = idToken.Split('.');
        // The payload is the middle segment. The signature is never checked, so the claims are
        // only as good as the token's source.
        if (parts.Length != 3) return null;  

        try
        {
            using var doc = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("sub", out var subEl)) return null;

            // A numeric sub is returned as its raw JSON text, e.g. 12345 becomes "12345".
            string? sub = subEl.ValueKind switch
            {
                JsonValueKind.String => subEl.GetString(),
                JsonValueKind.Number => subEl.GetRawText(),
                _ => null,
            };

            // An empty sub counts as missing.
            return string.IsNullOrEmpty(sub) ? null : sub;
        }
        catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is ArgumentException)
        {
            // 깨진 Base64/JSON은 키 없음과 동일하게 취급한다.
            return null;
        }
    }

    private static byte[] Base64UrlDecode(string s)
    {
        // Maps the base64url alphabet back and restores padding. A 10-character segment has 10 % 4
        // = 2, so "==" is appended. Remainder 1 is never valid base64.
        var b64 = s.Replace('-', '+').Replace('_', '/');
        switch (b64.Length % 4)
        {
            case 2: b64 += "=="; break;
            case 3: b64 += "="; break;
            case 1: throw new FormatException("invalid base64url length");
        }
        return Convert.FromBase64String(b64);
    }
}
