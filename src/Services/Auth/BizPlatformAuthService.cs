/*
 * Talks to the business platform over HTTPS. Sign-in exchanges a bearer access token for a
 * business-user token and id. Later calls send that token in the X-BUSINESS-USER-TOKEN header to
 * list business accounts and to sign out. Requests go through RawHttpsClient, and non-success
 * statuses become typed exceptions. JSON bodies are read leniently with JsonDocument: missing or
 * mistyped fields fall back to empty strings, zeros or nulls. Parse failures are rethrown as plain
 * exceptions carrying at most the first 500 characters of the raw body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using welretec.Models;
using welretec.Services.Diagnostics;
using welretec.Services.Tls;

namespace welretec.Services.Auth;

public class BizPlatformAuthService
{
    /// <summary>
    /// Expression-bodied, so AppConfig is read on every access and each request uses whatever base
    /// URL the config holds at that moment.
    /// </summary>
    public static string BaseUrl => AppConfig.BizPlatformBaseUrl;

    // ── POST /auth/api/v2/auths/sign_in ──────────────────────────────
    // Exchanges the access token for businessUserToken and businessUser.id

    public async Task<SignInResponse> SignInAsync(string accessToken)
    {
        var url = $"{BaseUrl}/auth/api/v2/auths/sign_in";
        var headers = new Dictionary<string, string>
        {
            ["Authorization"] = $"Bearer {accessToken}",
        };

        var response = await RawHttpsClient.PostAsync(url, headers);

        // A failed sign-in never reaches the parsing below. BizPlatformAuthException keeps the
        // status and body and extracts the body's JSON code, so callers can branch on the kind of
        // error.
        if (!response.IsSuccess)
        {
            throw new BizPlatformAuthException(response.Body, response.StatusCode);
        }

        try
        {
            using var doc = JsonDocument.Parse(response.Body);
            var root = doc.RootElement;

            // These defaults survive when the expected shape is absent, and the method still
            // returns normally. Callers must therefore check for an empty token or a zero id
            // themselves.
            long businessUserId = 0;
            string businessUserToken = "";

            // The nested data.data form wins. If data.data exists as an object, the direct
            // data.businessUser form is never consulted, even when the inner object lacks
            // businessUser.
            if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object)
            {
                if (dataEl.TryGetProperty("data", out var innerData) && innerData.ValueKind == JsonValueKind.Object)
                {
                    // Inner case: { data: { data: { businessUser: ... } } }
                    if (innerData.TryGetProperty("businessUser", out var buEl2) && buEl2.ValueKind == JsonValueKind.Object)
                    {
                        // An id present but not numeric, e.g. the string "42", yields 0 rather
                        // than an error. A number that does not fit in a long makes GetInt64
                        // throw, which the catch below reports as a parse failure.
                        if (buEl2.TryGetProperty("id", out var buidEl2))
                            businessUserId = buidEl2.ValueKind == JsonValueKind.Number ? buidEl2.GetInt64() : 0;
                        if (buEl2.TryGetProperty("businessUserToken", out var tokenEl2))
                            businessUserToken = tokenEl2.ValueKind == JsonValueKind.String ? (tokenEl2.GetString() ?? "") : "";
                    }
                }
                else if (dataEl.TryGetProperty("businessUser", out var buEl1) && buEl1.ValueKind == JsonValueKind.Object)
                {
                    // Direct case: { data: { businessUser: ... } }
                    if (buEl1.TryGetProperty("id", out var buidEl1))
                        businessUserId = buidEl1.ValueKind == JsonValueKind.Number ? buidEl1.GetInt64() : 0;
                    if (buEl1.TryGetProperty("businessUserToken", out var tokenEl1))
                        businessUserToken = tokenEl1.ValueKind == JsonValueKind.String ? (tokenEl1.GetString() ?? "") : "";
                }
            }

            // Secondary extraction from Set-Cookie if token is still missing
            if (string.IsNullOrEmpty(businessUserToken))
            {
                // The cookie name depends on the environment, with Alpha using the alpha_ prefixed
                // name. For a header "_kbawlt=abc; Path=/" outside Alpha, the token becomes "abc".
                var envPrefix = AppConfig.Environment == AppEnvironment.Alpha ? "alpha_kbawlt" : "_kbawlt";
                foreach (var s in response.SetCookies)
                {
                    if (s.StartsWith(envPrefix + "="))
                    {
                        // Takes the text after "name=" up to the first semicolon, dropping cookie
                        // attributes. Only the first matching cookie is used.
                        businessUserToken = s.Substring(envPrefix.Length + 1).Split(';')[0];
                        break;
                    }
                }
            }

            // 로그인 성공을 진단 기록에 남긴다.
            SessionDiagnostics.RecordLogin();

            return new SignInResponse
            {
                BusinessUserToken = businessUserToken,
                BusinessUserId = businessUserId,
            };
        }
        catch (Exception ex)
        {
            // Wraps anything thrown in the try, including invalid JSON and any failure from
            // RecordLogin, in a plain Exception. Math.Min keeps Substring within a body shorter
            // than 500 characters.
            throw new Exception(
                $"Failed to parse sign_in response: {ex.Message}\nRaw JSON: {response.Body.Substring(0, Math.Min(response.Body.Length, 500))}",
                ex);
        }
    }

    // ── GET /pickup-merchant/api/v1/business-accounts ────────────────

    public async Task<List<BizAccount>> GetBusinessAccountsAsync(string businessUserToken)
    {
        var url = $"{BaseUrl}/pickup-merchant/api/v1/business-accounts";
        var headers = new Dictionary<string, string>
        {
            ["X-BUSINESS-USER-TOKEN"] = businessUserToken,
        };

        var response = await RawHttpsClient.GetAsync(url, headers);

        // 401 means no linked business account
        if (response.StatusCode == 401)
        {
            // Checked ahead of IsSuccess so a 401 maps to NoLinkedBusinessAccountException rather
            // than BizPlatformHttpException. This lets callers tell "no linked account" apart from
            // other HTTP failures.
            throw new NoLinkedBusinessAccountException(response.Body.Substring(0, Math.Min(response.Body.Length, 500)));
        }

        if (!response.IsSuccess)
        {
            throw new BizPlatformHttpException($"Failed to get business accounts ({response.StatusCode}): {response.Body.Substring(0, Math.Min(response.Body.Length, 500))}", response.StatusCode);
        }

        try
        { 
            using var doc = JsonDocument.Parse(response.Body);
            var root = doc.RootElement;
            var list = new List<BizAccount>();

            // Accepts either data.items or a bare data array. Any other shape, such as a missing
            // data or data as a string, returns an empty list rather than an error.
            JsonElement? itemsArr = null;
            if (root.TryGetProperty("data", out var dataEl))
            {
                if (dataEl.ValueKind == JsonValueKind.Object && dataEl.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
                {
                    itemsArr = itemsEl;
                }
                else if (dataEl.ValueKind == JsonValueKind.Array)
                {
                    itemsArr = dataEl;
                }
            }

            if (itemsArr == null)
            {
                return list;
            }

            // Each element must be an object. An element of another kind makes TryGetProperty
            // throw InvalidOperationException, and the whole call then fails as a parse error.
            foreach (var account in itemsArr.Value.EnumerateArray())
            {
                var availableServices = new List<string>();
                if (account.TryGetProperty("availableServices", out var servicesEl) && servicesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var s in servicesEl.EnumerateArray())
                    {
                        // Non-string entries are skipped, so availableServices holds only the
                        // string values given.
                        if (s.ValueKind == JsonValueKind.String) availableServices.Add(s.GetString()!);
                    }
                }

                // Name, status, partner type and role fall back to an empty string, and id falls
                // back to 0. Region, category and imageUrl stay null when absent. Accounts with id
                // 0 are later dropped by BizAccountSelector.SelectPreferred.
                list.Add(new BizAccount
                {
                    Id = SafeGetLong(account, "id"),
                    Name = SafeGetString(account, "name"),
                    Status = SafeGetString(account, "status"),
                    Region = SafeGetStringOrNull(account, "region"),
                    Category = SafeGetStringOrNull(account, "category"),
                    PartnerType = SafeGetString(account, "partnerType"),
                    Role = SafeGetString(account, "role"),
                    ImageUrl = SafeGetStringOrNull(account, "imageUrl"),
                    AvailableServices = availableServices
                });
            }
            return list;
        }
        catch (Exception ex)
        {
            throw new Exception(
                $"Failed to parse accounts: {ex.Message}\nRaw: {response.Body.Substring(0, Math.Min(response.Body.Length, 500))}",
                ex);
        }
    }

    /// <summary>
    /// Numbers are turned into their JSON text, e.g. 7 becomes "7". Booleans, objects, arrays and
    /// null all give an empty string.
    /// </summary>
    private static string SafeGetString(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var val)) return "";
        if (val.ValueKind == JsonValueKind.String) return val.GetString() ?? "";
        if (val.ValueKind == JsonValueKind.Number) return val.ToString();
        return "";
    }

    /// <summary>
    /// Unlike SafeGetString, any non-null kind is kept as JSON text, so true becomes "true". Only
    /// an absent property or JSON null gives null.
    /// </summary>
    private static string? SafeGetStringOrNull(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var val)) return null;
        if (val.ValueKind == JsonValueKind.Null) return null;
        if (val.ValueKind == JsonValueKind.String) return val.GetString();
        return val.ToString();
    }

    /// <summary>
    /// A string such as "15" gives 0, not 15. A number with a fraction or beyond long range makes
    /// GetInt64 throw.
    /// </summary>
    private static long SafeGetLong(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var val)) return 0L;
        if (val.ValueKind != JsonValueKind.Number) return 0L;
        return val.GetInt64();
    }

    // ── POST /auth/api/v1/auths/sign_out ─────────────────────────────

    public async Task<bool> SignOutAsync(string businessUserToken)
    {
        var url = $"{BaseUrl}/auth/api/v1/auths/sign_out";
        var headers = new Dictionary<string, string>
        {
            ["X-BUSINESS-USER-TOKEN"] = businessUserToken,
        };

        // Sign-out never throws. Transport errors and non-success statuses both come back as
        // false.
        try
        {
            var response = await RawHttpsClient.PostAsync(url, headers);
            return response.IsSuccess;
        }
        catch
        {
            return false;
        }
    }
}

// ── Response models ──────────────────────────────────────────────────
public class SignInResponse
{
    /// <summary>
    /// Empty when neither the sign-in body nor a Set-Cookie header supplied a token.
    /// </summary>
    public string BusinessUserToken { get; set; } = "";
    /// <summary>
    /// 0 when the id is missing or not a JSON number.
    /// </summary>
    public long BusinessUserId { get; set; }
}

public class NoLinkedBusinessAccountException : Exception
{
    public NoLinkedBusinessAccountException(string responseBody)
        : base($"Business accounts unauthorized (401) — no linked business account: {responseBody}")
    {
    }
}

/// 비-2xx 응답의 상태코드와 본문을 함께 보관한다. 본문의 JSON `code`를
/// `Code`로 노출해 호출처가 에러 종류를 가를 수 있게 한다.
public class BizPlatformAuthException : Exception
{
    /// HTTP 상태코드.
    public int StatusCode { get; }

    /// 비-2xx 응답 본문.
    public string ResponseBody { get; }

    /// 본문의 JSON `code`. 파싱 불가/필드 없음이면 null.
    public int? Code { get; }

    public BizPlatformAuthException(string responseBody, int statusCode)
        : base($"Biz-platform auth failed ({statusCode}): {responseBody}")
    {
        ResponseBody = responseBody;
        StatusCode = statusCode;
        // Computed once at construction. A body that is blank, not a JSON object, or lacks code
        // leaves it null.
        Code = TryParseCode(responseBody);
    }

    // 본문에서 `code` 추출(정수형이든 문자열형이든). 비어 있거나 JSON이 아니면 null.
    private static int? TryParseCode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("code", out var codeEl)) return null;

            switch (codeEl.ValueKind)
            {
                case JsonValueKind.Number:
                    // A number with a fraction or outside int range gives null instead of
                    // throwing.
                    return codeEl.TryGetInt32(out var n) ? n : null;
                case JsonValueKind.String:
                    // A string code such as "1001" is parsed to 1001. Non-numeric text gives null.
                    return int.TryParse(codeEl.GetString(), out var s) ? s : null;
                default:
                    return null;
            }
        }
        catch (JsonException)
        {
            // Only JsonException is swallowed here. Malformed bodies thus yield a null Code
            // instead of failing the exception's construction.
            return null;
        }
    }
}
