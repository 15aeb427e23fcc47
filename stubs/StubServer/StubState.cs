// In-memory state of the stand-in server, loaded from seed.json at start. Changes are never written back.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace StubServer;

public sealed record SignInUser(string Sub, string Name, bool TermsAgreed, long BusinessUserId);
public sealed record BusinessUser(long Id, string Name, long[] AccountIds);
public sealed record BusinessAccount(long Id, string Name, string Status, string PartnerType, string Role,
    string? Region, string? Category, string? ImageUrl, string[] AvailableServices);

/// <summary>An issued authorization code, waiting for its single token exchange.</summary>
public sealed record AuthCode(string Sub, string ClientId, string RedirectUri, string CodeChallenge);
/// <summary>Who an OIDC token belongs to.</summary>
public sealed record TokenGrant(string Sub, string ClientId);

public sealed class StubState
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The whole seed file, so each area can read its own section with <see cref="Section{T}"/>.</summary>
    public JsonElement Seed { get; }
    public List<SignInUser> SignInUsers { get; }
    public List<BusinessUser> BusinessUsers { get; }
    public List<BusinessAccount> BusinessAccounts { get; }

    public ConcurrentDictionary<string, AuthCode> Codes { get; } = new();
    public ConcurrentDictionary<string, TokenGrant> AccessTokens { get; } = new();
    /// <summary>Live refresh tokens; a used (rotated) or revoked one is removed.</summary>
    public ConcurrentDictionary<string, TokenGrant> RefreshTokens { get; } = new();
    /// <summary>X-BUSINESS-USER-TOKEN value → business user id.</summary>
    public ConcurrentDictionary<string, long> BusinessTokens { get; } = new();

    private readonly List<string> _opened = [];

    private StubState(JsonElement seed)
    {
        Seed = seed;
        SignInUsers = Section<List<SignInUser>>("signInUsers") ?? [];
        BusinessUsers = Section<List<BusinessUser>>("businessUsers") ?? [];
        BusinessAccounts = Section<List<BusinessAccount>>("businessAccounts") ?? [];
    }

    public static StubState Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        return new StubState(doc.RootElement.Clone());
    }

    /// <summary>Reads one top-level seed section (camelCase names); null when absent.</summary>
    public T? Section<T>(string name) =>
        Seed.TryGetProperty(name, out var el) ? el.Deserialize<T>(Json) : default;

    /// <summary>A fresh random token: 32 random bytes as lower-case hex.</summary>
    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    public void RecordOpened(HttpRequest request)
    {
        lock (_opened) _opened.Add(request.Path + request.QueryString);
    }

    public string[] Opened()
    {
        lock (_opened) return [.. _opened];
    }

    /// <summary>The business user named by the X-BUSINESS-USER-TOKEN header, or null (answer 401 then,
    /// e.g. with <see cref="Unauthorized"/>).</summary>
    public BusinessUser? RequireBusinessUser(HttpRequest request) =>
        BusinessTokens.TryGetValue(request.Headers["X-BUSINESS-USER-TOKEN"].ToString(), out var id)
            ? BusinessUsers.FirstOrDefault(u => u.Id == id)
            : null;

    /// <summary>Runs <paramref name="handle"/> with the store (business account) named by the Account-Id header:
    /// 401 without a valid business user token, 400 without the header, 403 when the store is not one of the
    /// user's.</summary>
    public IResult ForStore(HttpRequest request, Func<long, IResult> handle)
    {
        var user = RequireBusinessUser(request);
        if (user == null)
            return Unauthorized();
        if (!long.TryParse(request.Headers["Account-Id"], out var accountId))
            return Error(400, 40000, "Account-Id header required");
        return user.AccountIds.Contains(accountId)
            ? handle(accountId)
            : Error(403, 40300, "business account not linked to this business user");
    }

    /// <summary>The business platform's error body: {"code":…,"message":…}.</summary>
    public static IResult Error(int status, int code, string message) =>
        Results.Json(new { code, message }, statusCode: status);

    public static IResult Unauthorized(string message = "invalid business user token") => Error(401, 40100, message);
}
