using System;
using System.Text.RegularExpressions;

namespace welretec.Services.Printer;

/// <summary>
/// Heuristic classification of a printer into a known "needs a mode change" family,
/// based on the Windows printer NAME / driver / port (e.g. "Star TSP100IV").
///
/// Known limits: this is keyed off whatever string the driver/port exposes; names that hide
/// the real model can't be classified this way and will fall through to None.
/// </summary>
public static class PrinterModelHints
{
    /// <summary>
    /// Matches "tsp" then 100–109 or 140–149, then "iv"; the lookahead rejects an "iv" directly
    /// followed by another "i".
    /// </summary>
    private static readonly Regex Tsp100Gen4 = new("tsp\\s*1[04]\\d\\s*iv(?![i])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Tsp100 = new("\\btsp\\s*1[04]\\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The first alternative needs "star" as a whole word before a model token, e.g. "Star SP700"
    /// via "sp7".
    /// </summary>
    private static readonly Regex StarModel = new("\\bstar\\b.*\\b(tsp|mc-?p|mcp|sp7|sp5|fvp|bsc|sm-|micronics)|\\bstar micronics\\b|\\bstarprnt\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Classify from any mix of name / driver / port strings (each may be null).</summary>
    public static PrinterModelHint Classify(params string?[] texts)
    {
        // Nulls and blank entries are dropped, so all-blank input reaches None below.
        var joined = string.Join(" ", Array.FindAll(texts, x => !string.IsNullOrWhiteSpace(x)));
        if (joined.Length == 0) return PrinterModelHint.None;
        // Lowercasing is for the Contains checks; the regexes already ignore case.
        var t = joined.ToLowerInvariant();

        // Order matters: a TSP100IV string also fits the plain TSP100 pattern, so Gen4 is tested
        // first, and the broad Star check comes last.
        if (Tsp100Gen4.IsMatch(t)) return PrinterModelHint.StarTsp100Gen4;
        if (Tsp100.IsMatch(t) || t.Contains("futureprnt") || t.Contains("future print")) return PrinterModelHint.StarTsp100;
        if (StarModel.IsMatch(t)) return PrinterModelHint.StarLineMode;
        return PrinterModelHint.None;
    }

    /// <summary>Short inline badge.</summary>
    public static string Badge(PrinterModelHint hint) => hint switch
    {
        PrinterModelHint.StarTsp100 => "ESC/POS 모드 필요",
        PrinterModelHint.StarTsp100Gen4 => "ESC/POS 펌웨어 필요",
        PrinterModelHint.StarLineMode => "ESC/POS 모드 필요",
        _ => "",
    };

    /// <summary>Longer actionable guidance.</summary>
    public static string Guide(PrinterModelHint hint) => hint switch
    {
        PrinterModelHint.StarTsp100 => "Star TSP100 계열은 기본이 Star 모드라 영수증이 나오지 않을 수 있어요. Windows 시작 메뉴에서 'Configuration Utility TSP100'(futurePRNT)을 열어 Emulation 을 'ESC/POS Mode' 로 바꾸고 OK 를 누른 뒤 다시 시도해주세요.",
        PrinterModelHint.StarTsp100Gen4 => "Star TSP100IV 는 기본이 StarPRNT 모드라 ESC/POS 펌웨어를 설치해야 영수증이 나와요. 포스 업체나 Star 고객지원에 ESC/POS 펌웨어를 요청해 설치한 뒤(자체 테스트 용지에 'ESC/POS' 가 찍히면 됨) 다시 시도해주세요.",
        PrinterModelHint.StarLineMode => "Star 프린터는 기본이 'Star Line Mode' 라 영수증이 나오지 않을 수 있어요. 전원을 끄고 프린터 바닥 덮개 안의 DIP 스위치 1번을 OFF 로 바꾼 뒤 켜고, 자체 테스트 용지의 Emulation 이 'ESC/POS' 인지 확인한 다음 다시 시도해주세요.",
        _ => "",
    };
}
