/*
 * Turns binary PBM (P4) bytes into a width, a height and packed pixel rows. Parse checks the "P4"
 * magic, then reads two decimal header numbers with ReadInt, which first skips whitespace and '#'
 * comments. It then skips one separator byte and copies exactly the raster length, ignoring any
 * trailing bytes. Bad input throws FormatException.
 */
using System;

namespace welretec.Services.Printer;

/// <summary>
/// ESC/POS 비트맵 변환기(<see cref="EscPos"/>)가 소비하는 PBM(P4) 입력 형식.
/// </summary>
public sealed class PbmImage
{
    public int Width { get; }
    public int Height { get; }

    /// <summary>행마다 바이트 경계로 패딩된 원시 P4 비트.</summary>
    public byte[] Bits { get; }

    private PbmImage(int width, int height, byte[] bits)
    {
        Width = width;
        Height = height;
        Bits = bits;
    }

    public static PbmImage Parse(byte[] data)
    {
        if (data == null || data.Length < 2 || data[0] != 'P' || data[1] != '4')
        {
            throw new FormatException("PBM P4 매직 넘버가 아니다");
        }

        var pos = 2;
        var width = ReadInt(data, ref pos);
        var height = ReadInt(data, ref pos);

        if (width <= 0 || height <= 0)
        {
            throw new FormatException($"PBM 크기가 잘못됐다 ({width}x{height})");
        }

        // The byte after the height is skipped without checking that it is whitespace; ReadInt has
        // left pos on that first non-digit.
        pos++; // 헤더 뒤 단일 공백 1개

        // Each row rounds up to whole bytes: width 10 gives (10+7)>>3 = 2 bytes, so height 3 needs
        // 6; checked throws OverflowException rather than wrapping.
        var rowBytes = checked(((width + 7) >> 3) * height);

        if (data.Length - pos < rowBytes)
        {
            throw new FormatException($"PBM 래스터가 짧다 (필요 {rowBytes}, 남음 {data.Length - pos})");
        }

        var bits = new byte[rowBytes];

        Buffer.BlockCopy(data, pos, bits, 0, rowBytes);

        return new PbmImage(width, height, bits);
    }

    private static int ReadInt(byte[] data, ref int pos)
    {
        SkipWhitespaceAndComments(data, ref pos);

        var start = pos;
        var value = 0;

        while (pos < data.Length && data[pos] >= (byte)'0' && data[pos] <= (byte)'9')
        {
            // Checked arithmetic makes an oversized header number throw OverflowException, not
            // FormatException.
            value = checked(value * 10 + (data[pos] - (byte)'0'));
            pos++;
        }

        if (pos == start)
        {
            throw new FormatException("PBM 헤더에 숫자가 없다");
        }

        return value;
    }

    private static void SkipWhitespaceAndComments(byte[] data, ref int pos)
    {
        while (pos < data.Length)
        {
            var b = data[pos];

            if (b == (byte)'#')
            {
                // A comment runs up to the newline; the outer loop then skips that newline as
                // whitespace.
                while (pos < data.Length && data[pos] != (byte)'\n')
                {
                    pos++;
                }

                continue;
            }

            if (b == (byte)' ' || b == (byte)'\t' || b == (byte)'\r' || b == (byte)'\n')
            {
                pos++;
                continue;
            }

            break;
        }
    }
}
