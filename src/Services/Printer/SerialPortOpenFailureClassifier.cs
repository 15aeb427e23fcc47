/*
 * Turns a failed serial open's exception chain into a stable label that rests only on numeric
 * Win32 codes, never on message text. A code is read from a Win32Exception directly, or from the
 * low 16 bits of a 0x8007 HRESULT on IOException or UnauthorizedAccessException. Classify walks
 * the chain, prefers access denied over file not found over the first code found, and records
 * every link for the log. The result is an immutable SerialPortOpenFailureInfo that ToLogSummary
 * formats on a single line.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace welretec.Services.Printer;

/// <summary>
/// A read-only classification of a high-level serial open failure chain.
/// The exception chain is retained for debug logs; callers should branch on
/// <see cref="Label"/> or use <see cref="IsAccessDenied"/> instead of .NET
/// exception messages, whose wording varies by Windows, culture, and driver.
/// </summary>
public sealed class SerialPortOpenFailureInfo
{
    public SerialPortOpenFailureInfo(string label, int? win32Code, int? hresult, string exceptionChain)
    {
        Label = label;
        Win32Code = win32Code;
        HResult = hresult;
        ExceptionChain = exceptionChain;
    }

    public string Label { get; }
    public int? Win32Code { get; }
    public int? HResult { get; }
    public string ExceptionChain { get; }

    /// <summary>
    /// This is equivalent to Label being AccessDeniedLabel, because Classify derives both values
    /// from the same code.
    /// </summary>
    public bool IsAccessDenied => Win32Code == 5;

    public string ToLogSummary(bool includeExceptionChain = true)
    {
        var win32 = Win32Code?.ToString(CultureInfo.InvariantCulture) ?? "n/a";
        // The HRESULT is shown both signed and as unsigned hex. For example, -2147024891 prints as
        // "-2147024891(0x80070005)".
        var hresult = HResult is { } value
            ? $"{value.ToString(CultureInfo.InvariantCulture)}(0x{(uint)value:X8})"
            : "n/a";
        var summary = $"label={Label},win32={win32},hresult={hresult}";
        return includeExceptionChain ? $"{summary},chain=[{ExceptionChain}]" : summary;
    }
}

/// <summary>
/// Stable classifier for serial open failures. It intentionally keys only off
/// numeric OS codes. Absence must remain "other", never "free to open".
/// </summary>
public static class SerialPortOpenFailureClassifier
{
    public const string AccessDeniedLabel = "port-busy-access-denied";
    public const string DeviceNotFoundLabel = "device-not-found";
    public const string OtherLabel = "other";

    private const int ErrorFileNotFound = 2;
    private const int ErrorAccessDenied = 5;

    public static SerialPortOpenFailureInfo Classify(Exception exception)
    {
        try
        {
            var parts = new List<string>();
            int? firstWin32 = null;
            int? firstHResult = null;
            int? strongestWin32 = null;
            int? strongestHResult = null;
            var depth = 0;
            // The depth cap of 16 bounds the walk. Links deeper than the cap are neither
            // classified nor listed.
            for (Exception? current = exception; current is not null && depth < 16; current = current.InnerException, depth++)
            {
                var win32 = TryGetWin32Code(current);
                var hresult = current.HResult;
                // After the first pass this always holds the outermost exception's HRESULT, which
                // is the fallback when no code is preferred.
                firstHResult ??= hresult;
                if (firstWin32 is null && win32 is not null)
                {
                    firstWin32 = win32;
                }

                // Access denied anywhere in the chain wins, and a deeper 5 replaces a shallower
                // one. File not found is kept only while no 5 has been seen. For example, an outer
                // IOException with 0x80070002 wrapping a Win32Exception with code 5 yields win32 5
                // and the inner HRESULT.
                if (win32 == ErrorAccessDenied)
                {
                    strongestWin32 = win32;
                    strongestHResult = hresult;
                }
                else if (strongestWin32 != ErrorAccessDenied && win32 == ErrorFileNotFound)
                {
                    strongestWin32 = win32;
                    strongestHResult = hresult;
                }

                var codeText = win32 is null
                    ? $" hresult={FormatHResult(hresult)}"
                    : $" win32={win32.Value} hresult={FormatHResult(hresult)}";
                parts.Add($"{current.GetType().FullName}: {OneLine(current.Message)} [{codeText.Trim()}]");
            }

            // Without a 5 or 2, the first code found is used; an unrecognised code such as 31
            // keeps label "other" but still reports win32 31. The HRESULT then comes from the
            // outermost exception, not the link that carried the code.
            strongestWin32 ??= firstWin32;
            strongestHResult ??= firstHResult;
            var label = strongestWin32 switch
            {
                ErrorAccessDenied => AccessDeniedLabel,
                ErrorFileNotFound => DeviceNotFoundLabel,
                _ => OtherLabel
            };
            return new SerialPortOpenFailureInfo(
                label,
                strongestWin32,
                strongestHResult,
                string.Join(" -> ", parts));
        }
        catch
        {
            // Any failure while building the info still yields "other", never a result that
            // implies the port is free.
            return new SerialPortOpenFailureInfo(OtherLabel, null, null, "exception-chain-unavailable");
        }
    }

    private static int? TryGetWin32Code(Exception exception)
    {
        if (exception is Win32Exception win32)
        {
            return win32.NativeErrorCode;
        }

        if (exception is IOException or UnauthorizedAccessException)
        {
            // .NET 6 Windows serial failures are wrapped as IOException/
            // UnauthorizedAccessException with HRESULT 0x8007xxxx, not remarshaled
            // as Win32Exception.
            var hresult = exception.HResult;
            // Only the Win32 facility pattern qualifies. For example, 0x80070005 masks to 5, while
            // 0x80131620 gives no code.
            if ((hresult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000))
            {
                return hresult & 0xFFFF;
            }
        }

        return null;
    }

    private static string FormatHResult(int hresult) =>
        $"{hresult.ToString(CultureInfo.InvariantCulture)}(0x{(uint)hresult:X8})";

    private static string OneLine(string value) =>
        value.Replace("\r", "\\r", StringComparison.Ordinal)
             .Replace("\n", "\\n", StringComparison.Ordinal);
}
