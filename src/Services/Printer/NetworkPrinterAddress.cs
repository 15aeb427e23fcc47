using System;
using System.Globalization;

namespace welretec.Services.Printer;

/// <summary>
/// The network protocols a LAN printer can speak.
/// Raw (9100) is JetDirect: bytes are printed as they arrive, no acknowledgement. LPD
/// (515) and IPP (631) are the other two.
/// </summary>
public enum NetworkPrinterProtocol
{
    Raw,
    Lpd,
    Ipp
}

/// <summary>
/// A LAN receipt printer address, from a URI such as <c>lpd://192.168.1.50</c>,
/// <c>ipp://192.168.1.50/ipp/print</c>, or <c>192.168.1.50:9100</c>. Anything that does
/// not parse is not a network address.
/// The host is an IPv4 literal, canonicalised so the stored spelling is the one that
/// connects. A LAN hostname (e.g. <c>POS.local</c>) is also accepted when hostnames are
/// allowed.
/// </summary>
public readonly record struct NetworkPrinterAddress(string Host, int Port)
{
    /// <summary>
    /// Raw (JetDirect) port, also used for any protocol without its own entry.
    /// </summary>
    public const int DefaultPort = 9100;

    /// <summary>LPD's well-known port (RFC 1179).</summary>
    public const int LpdDefaultPort = 515;

    /// <summary>IPP's well-known port (RFC 8010).</summary>
    public const int IppDefaultPort = 631;

    /// <summary>Default LPD queue name.</summary>
    public const string LpdDefaultQueue = "lp";

    /// <summary>Default IPP resource path.</summary>
    public const string IppDefaultPath = "/ipp/print";

    /// <summary>
    /// The positional constructor does not set this, so a plain new address is raw.
    /// </summary>
    public NetworkPrinterProtocol Protocol { get; init; } = NetworkPrinterProtocol.Raw;

    /// <summary>
    /// Which job the printer is told to run. For LPD this is the queue name; for IPP it is
    /// the resource path; unused for raw. Empty means the protocol default.
    /// </summary>
    public string Path { get; init; } = "";

    public bool IsRaw => Protocol == NetworkPrinterProtocol.Raw;

    public static int DefaultPortFor(NetworkPrinterProtocol protocol) => protocol switch
    {
        NetworkPrinterProtocol.Lpd => LpdDefaultPort,
        NetworkPrinterProtocol.Ipp => IppDefaultPort,
        _ => DefaultPort,
    };

    private static string Scheme(NetworkPrinterProtocol protocol) => protocol switch
    {
        NetworkPrinterProtocol.Lpd => "lpd://",
        NetworkPrinterProtocol.Ipp => "ipp://",
        _ => "",
    };

    public NetworkPrinterAddress WithProtocol(NetworkPrinterProtocol protocol)
        => this with { Protocol = protocol, Port = DefaultPortFor(protocol), Path = "" };

    /// <summary>
    /// Short label for the protocol ("LPD" / "IPP"). Empty for raw.
    /// </summary>
    public string ProtocolLabel => Protocol switch
    {
        NetworkPrinterProtocol.Lpd => "LPD",
        NetworkPrinterProtocol.Ipp => "IPP",
        _ => "",
    };

    public static bool TryParse(string text, out NetworkPrinterAddress address)
        => TryParse(text, false, out address);

    /// <summary>
    /// Parses <c>[protocol://]host[:port][/path]</c>. A bare IPv4 host receives the
    /// protocol's default port. A LAN hostname (e.g. <c>POS.local</c>) is accepted as
    /// <see cref="NetworkPrinterAddress.Host"/> when <paramref name="allowHostname"/> is
    /// true and the host is not a valid IPv4 literal.
    /// For LPD the path is the queue name, written bare ("lpd://10.0.0.34/ipp_printer");
    /// a leading "/" is also accepted and folded to the bare spelling. The default queue
    /// "lp" is stored as the empty path, and LpdQueue answers with the default.
    /// For IPP the path is the resource and is spelled with its leading "/"
    /// ("ipp://10.0.0.34/ipp/print"); the well-known "/ipp/print" is the empty path
    /// (IppPath answers with the default).
    /// </summary>
    public static bool TryParse(string? text, bool allowHostname, out NetworkPrinterAddress address)
    {
        address = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();

        var protocol = NetworkPrinterProtocol.Raw;
        var path = "";
        // No scheme means raw. Any scheme other than lpd or ipp is rejected.
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            var proto = s[..scheme];
            if (proto.Equals("lpd", StringComparison.OrdinalIgnoreCase)) protocol = NetworkPrinterProtocol.Lpd;
            else if (proto.Equals("ipp", StringComparison.OrdinalIgnoreCase)) protocol = NetworkPrinterProtocol.Ipp;
            else return false;
            s = s[(scheme + 3)..];
            // A path is split off only after a scheme. For raw text a slash stays in the host and
            // fails both host checks.
            var slash = s.IndexOf('/');
            if (slash >= 0)
            {
                path = s[slash..];
                s = s[..slash];
                // LPD drops every leading slash ("/q" and "//q" both give "q"). IPP keeps its
                // slash.
                path = protocol == NetworkPrinterProtocol.Lpd ? path.TrimStart('/') : path;
                if (path == "/") path = "";
                // The path must be a single bare word.
                if (path.IndexOfAny(new[] { ' ', '\t', '"', '<', '>' }) >= 0) return false;
                if (protocol == NetworkPrinterProtocol.Lpd && path == LpdDefaultQueue) path = "";
                if (protocol == NetworkPrinterProtocol.Ipp && path == IppDefaultPath) path = "";
            }
        }

        var host = s;
        var port = DefaultPortFor(protocol);
        // The last colon separates the port. Everything after it must be a number from 1 to 65535,
        // or the parse fails.
        var colon = s.LastIndexOf(':');
        if (colon >= 0)
        {
            host = s[..colon];
            if (!int.TryParse(s[(colon + 1)..], out port) || port is < 1 or > 65535) return false;
        }

        if (host.Length == 0) return false;
        // This is tried before the hostname rules, so an IPv4 literal is always stored
        // canonically, even when hostnames are allowed.
        if (TryCanonicalIPv4(host, out var canonical))
        {
            host = canonical;
        }
        else if (!allowHostname)
        {
            // The two-argument TryParse lands here for every non-IPv4 host.
            return false;
        }
        else if (!IsPlausibleHostname(host))
        {
            return false;
        }

        address = new NetworkPrinterAddress(host, port) { Protocol = protocol, Path = path };
        return true;
    }

    /// <summary>
    /// Strict dotted-quad IPv4: exactly 4 dot-separated segments, each a run of one to
    /// three ASCII digits whose numeric value is 0–255, else failure. No sign, no
    /// whitespace, no dotless or hexadecimal forms. The result is the canonical spelling
    /// without leading zeros.
    /// </summary>
    public static bool TryCanonicalIPv4(string host, out string canonical)
    {
        canonical = "";
        var parts = host.Split('.');
        if (parts.Length != 4) return false;
        var octets = new int[4];
        for (var i = 0; i < 4; i++)
        {
            var part = parts[i];
            if (part.Length == 0 || part.Length > 3) return false;
            foreach (var c in part)
                if (c is < '0' or > '9') return false;
            var octet = int.Parse(part, CultureInfo.InvariantCulture);
            // A segment such as "256" or "999" fails here.
            if (octet > 0xFF) return false;
            octets[i] = octet;
        }

        canonical = $"{octets[0]}.{octets[1]}.{octets[2]}.{octets[3]}";
        return true;
    }

    private static bool IsPlausibleHostname(string host)
    {
        // DNS limits: 253 characters in total and 63 per label. Empty labels from "a..b" or a
        // trailing dot fail.
        if (host.Length is 0 or > 253) return false;
        foreach (var part in host.Split('.'))
        {
            if (part.Length is 0 or > 63) return false;
            if (part[0] == '-' || part[^1] == '-') return false;
            var digitsOnly = true;
            foreach (var c in part)
            {
                if (c is >= '0' and <= '9') continue;
                digitsOnly = false;
                if (c is >= 'a' and <= 'z') continue;
                if (c is >= 'A' and <= 'Z') continue;
                if (c is not '-') return false;
            }
            // All-digit labels are IPv4 fragments, not hostnames.
            if (digitsOnly) return false;
        }
        return true;
    }

    public override string ToString()
    {
        var hostPart = Port == DefaultPortFor(Protocol) ? Host : $"{Host}:{Port}";
        // Default queue and resource are never written out, so the output parses back to an equal
        // address.
        var suffix = Protocol switch
        {
            NetworkPrinterProtocol.Lpd when !string.IsNullOrEmpty(Path)
                && Path != LpdDefaultQueue => $"/{Path}",
            NetworkPrinterProtocol.Ipp when !string.IsNullOrEmpty(Path)
                && IppPath != IppDefaultPath => IppPath,
            _ => "",
        };
        return $"{Scheme(Protocol)}{hostPart}{suffix}";
    }

    /// <summary>
    /// The LPD queue name: what the job is routed to. Empty path means the default queue.
    /// </summary>
    public string LpdQueue => string.IsNullOrEmpty(Path) ? LpdDefaultQueue : Path;

    /// <summary>
    /// The IPP resource path, always with its leading slash. Empty path means the default
    /// resource.
    /// </summary>
    public string IppPath => string.IsNullOrEmpty(Path)
        ? IppDefaultPath
        : (Path[0] == '/' ? Path : "/" + Path);
}
