using System.Text.Json.Serialization;
using welretec.Services.Auth;

namespace welretec.Services.Update;

/// <summary>
/// Dotted release-version compare (e.g. "1.0.185" &lt; "1.0.250" numerically), ignoring any
/// pre-release/build metadata suffix after '-' or '+'. Missing trailing parts count as 0.
/// </summary>
public sealed class SemVerLite : System.IComparable<SemVerLite>
{
    private readonly int[] _parts;

    private SemVerLite(int[] parts) { _parts = parts; }

    public static SemVerLite? Parse(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var text = input.Trim();
        var cut = text.IndexOfAny(new[] { '-', '+' });
        // For example, "1.2.3-beta+7" becomes "1.2.3" before splitting.
        if (cut >= 0) text = text.Substring(0, cut);
        var segments = text.Split('.');
        var parts = new int[segments.Length];
        for (int i = 0; i < segments.Length; i++)
        {
            // One bad segment rejects the whole string: "v1.2", "1..2" and "1.2." all return null.
            if (!int.TryParse(segments[i], out var n) || n < 0) return null;
            parts[i] = n;
        }
        return parts.Length == 0 ? null : new SemVerLite(parts);
    }

    public int CompareTo(SemVerLite? other)
    {
        // Any version compares greater than null.
        if (other == null) return 1;
        // The shorter version is padded with zeros, so "1.2" equals "1.2.0", and "1.10" is greater
        // than "1.9".
        var len = System.Math.Max(_parts.Length, other._parts.Length);
        for (int i = 0; i < len; i++)
        {
            var a = i < _parts.Length ? _parts[i] : 0;
            var b = i < other._parts.Length ? other._parts[i] : 0;
            if (a != b) return a.CompareTo(b);
        }
        return 0;
    }

    public static bool operator <(SemVerLite a, SemVerLite b) => a.CompareTo(b) < 0;
    public static bool operator >(SemVerLite a, SemVerLite b) => a.CompareTo(b) > 0;
    public static bool operator <=(SemVerLite a, SemVerLite b) => a.CompareTo(b) <= 0;
    public static bool operator >=(SemVerLite a, SemVerLite b) => a.CompareTo(b) >= 0;
}

/// <summary>
/// Optional release-metadata JSON carrying the enforcement floor (minimum supported version).
/// Parsing a missing/garbled body must NOT itself trigger any enforcement — callers treat a
/// null return as "no floor published", i.e. normal/optional update.
/// </summary>
public sealed class UpdateMeta
{
    [JsonPropertyName("minSupportedVersion")]
    public string? MinSupportedVersion { get; set; }

    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static UpdateMeta? TryParse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // A JSON null body also deserializes to null. A body without minSupportedVersion gives
            // an object whose value is null.
            return System.Text.Json.JsonSerializer.Deserialize<UpdateMeta>(body, Options);
        }
        catch
        {
            // Any parse failure reads as "no floor published".
            return null;
        }
    }
}

/// <summary>
/// Pure decision logic for the self-update policy — no I/O, so it stays unit-testable in
/// isolation: recommended vs. mandatory update, and the background-poll cadence per
/// environment (production polls less often).
/// </summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Mandatory wins even when nothing has been downloaded yet. If either version is unparseable,
    /// only the download state decides.
    /// </summary>
    public static UpdateLevel Evaluate(string? currentVersion, string? minSupportedVersion, bool downloadedThisSession)
    {
        var cur = SemVerLite.Parse(currentVersion);
        var min = SemVerLite.Parse(minSupportedVersion);
        // Unparseable values skip enforcement entirely rather than guessing.
        if (cur != null && min != null && cur < min)
            return UpdateLevel.Mandatory;
        if (!downloadedThisSession)
            return UpdateLevel.None;
        return UpdateLevel.Recommended;
    }

    public static System.TimeSpan PeriodicCheckInterval(AppEnvironment environment) =>
        environment == AppEnvironment.Production
            ? System.TimeSpan.FromMinutes(30)
            : System.TimeSpan.FromMinutes(1);
}

/// <summary>
/// Failure/OK reporting gate. No I/O; the caller owns actually sending the reports.
/// </summary>
internal sealed class UpdateReportGate
{
    private bool _failReported;
    private string? _okReportedVersion;

    /// <summary>
    /// True only for the first failure since the last successful cycle — a persistent outage
    /// must not spam the reports. Rearms on CycleSucceeded(), so a failure *after* recovery
    /// is still reported once.
    /// </summary>
    public bool ShouldReportFail()
    {
        if (_failReported) return false;
        _failReported = true;
        return true;
    }

    public void CycleSucceeded() => _failReported = false;

    /// <summary>True only when the version differs from the last already-reported one.</summary>
    public bool ShouldReportOk(string version)
    {
        // _okReportedVersion starts null, so on the first call a null version is not reported but
        // any other value is.
        if (version == _okReportedVersion) return false;
        _okReportedVersion = version;
        return true;
    }
}
