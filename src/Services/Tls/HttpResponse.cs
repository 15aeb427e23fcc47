using System.Collections.Generic;

namespace welretec.Services.Tls;

/// <summary>
/// Represents an HTTP response returned by the raw HTTPS transport.
/// </summary>
public class HttpResponse
{
    public int StatusCode { get; init; }
    /// <summary>
    /// Defaults are empty rather than null, so readers need no null checks.
    /// </summary>
    public string Body { get; init; } = "";
    /// <summary>Raw response body bytes (binary-safe).</summary>
    public byte[] BodyBytes { get; init; } = System.Array.Empty<byte>();
    public Dictionary<string, string> Headers { get; init; } = new();
    public List<string> SetCookies { get; init; } = new();
    /// <summary>
    /// Only 2xx counts. A 3xx redirect is treated as failure.
    /// </summary>
    public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;
}
