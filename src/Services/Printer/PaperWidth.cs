using System.Collections.Generic;

namespace welretec.Services.Printer;

/// <summary>
/// 🖨️ 용지 폭(mm) ↔ 영수증 폭(문자 수)·비트맵 폭(dot) 환산 한 곳.
/// </summary>
/// <remarks>
/// 문자 폭: 80mm = 42자, 58mm = 32자.
/// <para>
/// 점수(dot): 80mm(72mm 인쇄폭) = 576dot, 58mm(48mm) = 384dot.
/// </para>
/// </remarks>
public static class PaperWidth
{
    /// <summary>기본 용지 폭(mm).</summary>
    public const int Mm80 = 80;

    /// <summary>
    /// Only an exact 58 selects the 58 mm values. Every other number, including 0 or 76, is handled
    /// as 80 mm by ColumnsFor, DotsFor and Normalize.
    /// </summary>
    public const int Mm58 = 58;

    /// <summary>80mm 용지의 영수증 폭(문자).</summary>
    public const int Columns80 = 42;

    /// <summary>58mm 용지의 영수증 폭(문자).</summary>
    public const int Columns58 = 32;

    /// <summary>80mm 인쇄폭의 점수.</summary>
    public const int Dots80 = 576;

    /// <summary>58mm 인쇄폭의 점수.</summary>
    public const int Dots58 = 384;

    /// <summary>용지 폭에 맞는 한 줄 문자 수.</summary>
    public static int ColumnsFor(int paperWidthMm) => paperWidthMm == Mm58 ? Columns58 : Columns80;

    /// <summary>용지 폭에 맞는 비트맵 가로 점수(dot).</summary>
    public static int DotsFor(int paperWidthMm) => paperWidthMm == Mm58 ? Dots58 : Dots80;

    /// <summary>미지의 값은 80mm 로 정상화한다(저장값이 깨진 설정 파일 대비).</summary>
    public static int Normalize(int paperWidthMm) => paperWidthMm == Mm58 ? Mm58 : Mm80;

    /// <summary>설정 UI의 선택지.</summary>
    public static IReadOnlyList<int> Options { get; } = new[] { Mm80, Mm58 };
}
