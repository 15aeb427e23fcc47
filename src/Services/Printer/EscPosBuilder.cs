/*
 * Builds an ESC/POS command byte array by appending to one in-memory buffer through chained calls,
 * returned by `Build`. Text is encoded as EUC-KR. Layout helpers measure width in printed columns,
 * counting two for characters EUC-KR encodes in two bytes, to wrap long lines, pad two-part rows
 * and split table cells into continuation rows. Image methods take a row-major, MSB-first 1-bit
 * bitmap and emit it as a raster, 24-dot column or downloaded bit image command. `Init` sends ESC
 * @, which resets printer modes, so formatting sent before it may be lost.
 */
namespace welretec.Services.Printer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// A cell gets `(int)(Columns * Width) - 1` columns, so `Width` is a fraction of the line, not
    /// a column count.
    /// </summary>
    public class TableCol
    {
        public double Width { get; set; }
        public TableAlign Align { get; set; }
        public bool Bold { get; set; }
        public string Text { get; set; } = "";
    }

    public class EscPosBuilder
    {
        public const int DefaultColumns = PaperWidth.Columns80;
        public int Columns { get; }

        /// <summary>
        /// Commands accumulate in call order; `Build` returns a copy, so appending can continue
        /// afterwards.
        /// </summary>
        readonly MemoryStream _buf = new();
        static readonly Encoding EucKr = Encoding.GetEncoding(51949);

        public EscPosBuilder(int columns = DefaultColumns) { Columns = columns; }

        public static TableCol Col(string text, double width, TableAlign align = TableAlign.Left, bool bold = false)
            => new() { Text = text, Width = width, Align = align, Bold = bold };

        public EscPosBuilder Init()
        {
            Raw(0x1B, 0x40); // ESC @
            Raw(0x1C, 0x26); // kanji mode
            return this;
        }

        public EscPosBuilder AlignLeft() => Raw(0x1B, 0x61, 0x00);
        public EscPosBuilder AlignCenter() => Raw(0x1B, 0x61, 0x01);
        public EscPosBuilder AlignRight() => Raw(0x1B, 0x61, 0x02);

        /// <summary>ESC/POS left margin (GS L nL nH) in motion units, 0-65535.
        /// Moves the whole printed block right.</summary>
        public EscPosBuilder LeftMargin(int units)
        {
            if (units < 0 || units > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(units));
            // The value is sent low byte first: 300 becomes nL 0x2C, nH 0x01.
            return Raw(0x1D, 0x4C, (byte)(units & 0xFF), (byte)((units >> 8) & 0xFF));
        }

        public EscPosBuilder Bold(bool on) => Raw(0x1B, 0x45, (byte)(on ? 1 : 0));
        public EscPosBuilder Underline(bool on) => Raw(0x1B, 0x2D, (byte)(on ? 1 : 0));
        public EscPosBuilder Size(int width, int height)
        {
            // Out-of-range magnifications are clamped to 1..8 instead of throwing.
            if (width < 1) width = 1; if (width > 8) width = 8;
            if (height < 1) height = 1; if (height > 8) height = 8;
            // Width goes in the high nibble and height in the low nibble, both zero-based:
            // Size(2,3) gives 0x12.
            var size = (byte)(((width - 1) << 4) | (height - 1));
            return Raw(0x1D, 0x21, size);
        }
        public EscPosBuilder NormalSize() => Size(1, 1);

        public EscPosBuilder Text(string text)
        {
            // Null or empty text writes nothing, though `Line` still adds its newline.
            if (string.IsNullOrEmpty(text)) return this;
            var bytes = EucKr.GetBytes(text);
            _buf.Write(bytes, 0, bytes.Length);
            return this;
        }

        public EscPosBuilder Line(string text = "")
        {
            Text(text);
            _buf.WriteByte((byte)'\n');
            return this;
        }

        public EscPosBuilder Feed(int n = 1)
        {
            // Zero or negative n writes no newline.
            for (int i = 0; i < n; i++)
                _buf.WriteByte((byte)'\n');
            return this;
        }

        /// <summary>
        /// Print arbitrary text by display width, wrapping at Columns boundaries
        /// when the text is wider than the printable area. Hangul/Hanja count
        /// as 2 columns; ASCII counts as 1.
        /// </summary>
        public EscPosBuilder WrappedLine(string text)
        {
            // Example with 10 columns and "hello world again" (width 17): the first 10 characters
            // fit, the last space is at index 5, and "hello" prints. "world again" (width 11) then
            // gives "world", and "again" fits on its own line.
            if (string.IsNullOrEmpty(text)) return Line("");
            var remaining = text;
            while (remaining.Length > 0)
            {
                if (DisplayWidth(remaining) <= Columns) { Line(remaining); break; }
                int chars = 0, w = 0;
                int lastSpace = -1;
                for (int i = 0; i < remaining.Length; i++)
                {
                    int cw = IsWide(remaining[i]) ? 2 : 1;
                    if (w + cw > Columns) break;
                    w += cw; chars = i + 1;
                    if (remaining[i] == ' ') lastSpace = i;
                }
                // Breaking at the space pushes the space to the next piece, where `TrimStart`
                // removes it. A space at index 0 is not used, and if nothing fits, one character
                // is forced so the loop always advances.
                if (lastSpace > 0) chars = lastSpace;
                else if (chars == 0) chars = 1;
                Line(remaining.Substring(0, chars).TrimEnd());
                remaining = remaining.Substring(chars).TrimStart();
            }
            return this;
        }

        public EscPosBuilder DrawLine(char ch = '-')
        {
            Line(new string(ch, Columns));
            return this;
        }

        public EscPosBuilder Separator(char ch = '-') => DrawLine(ch);

        public EscPosBuilder Row(string left, string right)
        {
            var lw = DisplayWidth(left);
            var rw = DisplayWidth(right);
            // Example with 42 columns: "합계" (width 4) and "10,000" (width 6) get 32 spaces between
            // them. When they do not fit, a single space joins them and the printer wraps the
            // line.
            var pad = Columns - lw - rw;
            if (pad < 1) return Line(left + " " + right);
            return Line(left + new string(' ', pad) + right);
        }

        /// <summary>
        /// Print a table row with proportional column widths. When a cell's text exceeds the
        /// allotted column width the overflow carries into a continuation row pass.
        /// </summary>
        public EscPosBuilder TableRow(params TableCol[] cols)
        {
            // Empty input emits nothing, not even a line feed.
            if (cols == null || cols.Length == 0) return this;
            // The remainder of an even split is added as padding to the first
            // left/right-aligned column; display width (2 for hangul) measures
            // the actual printed width.
            int each = Columns / cols.Length;
            // Example: 42 columns and 4 cells give each = 10 and extra = 2. The extra goes to the
            // first Left- or Right-aligned cell only; Center cells never take it.
            int extra = Columns - each * cols.Length;

            var overflow = new List<TableCol>();
            bool hasOverflow = false;

            for (int i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                // Example: Width 0.5 with 42 columns gives budget 20; zero or tiny widths give 0.
                int budget = (int)(Columns * col.Width) - 1;
                if (budget < 0) budget = 0;

                string text = col.Text ?? "";
                string leftover = "";
                int textWidth = DisplayWidth(text);

                if (budget < textWidth)
                {
                    // Splits by display width. A wide character that crosses the budget moves
                    // whole to the next row. Example with budget 5: "가나다" prints "가나" (width 4),
                    // and "다" carries over. A first character wider than the budget prints whole,
                    // so every pass makes progress.
                    int cut = Math.Max(budget, IsWide(text[0]) ? 2 : 1);
                    // The leftover is taken before `text` is overwritten on the next line;
                    // reversing these two lines would cut the already-shortened text.
                    leftover = TextSubstring(text, cut);
                    text = TextSubstring(text, 0, cut);
                    textWidth = DisplayWidth(text);
                }

                switch (col.Align)
                {
                    case TableAlign.Center:
                    {
                        // Example: budget 9 and text width 4 give 2 spaces before the text and 3
                        // after.
                        int pad = (budget - textWidth) / 2;
                        AppendSpaces(pad);
                        EmitColText(text, col.Bold);
                        int r = budget - textWidth - pad;
                        if (r > 0) AppendSpaces(r);
                        break;
                    }
                    case TableAlign.Right:
                    {
                        // The pad goes negative when a forced wide first character exceeds the
                        // budget; `AppendSpaces` then writes nothing.
                        int pad = budget - textWidth;
                        if (extra > 0) { pad += extra; extra = 0; }
                        AppendSpaces(pad);
                        EmitColText(text, col.Bold);
                        break;
                    }
                    default:
                    {
                        EmitColText(text, col.Bold);
                        int pad = budget - textWidth;
                        if (extra > 0) { pad += extra; extra = 0; }
                        AppendSpaces(pad);
                        break;
                    }
                }

                // Every cell adds an entry, empty when it fitted, so the continuation row keeps
                // the same column layout.
                if (!string.IsNullOrEmpty(leftover))
                {
                    hasOverflow = true;
                    overflow.Add(new TableCol { Text = leftover, Width = col.Width, Align = col.Align, Bold = col.Bold });
                }
                else
                {
                    overflow.Add(new TableCol { Text = "", Width = col.Width, Align = col.Align, Bold = col.Bold });
                }
            }

            Feed(1);

            // The recursion ends because each pass consumes at least one character from every
            // overflowing cell.
            if (hasOverflow)
                TableRow(overflow.ToArray());

            return this;
        }

        void EmitColText(string text, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Bold wraps only the text, so padding spaces stay in normal weight.
            if (bold) Bold(true);
            Text(text);
            if (bold) Bold(false);
        }

        void AppendSpaces(int n)
        {
            if (n <= 0) return;
            for (int i = 0; i < n; i++) _buf.WriteByte((byte)' ');
        }

        // ---- page / cut ----

        public EscPosBuilder Cut(int feed = 3)
        {
            // The feed is emitted before GS V, so the cut falls that many lines below the last
            // printed line.
            Feed(feed);
            return Raw(0x1D, 0x56, 0x00); // full cut
        }

        public EscPosBuilder OpenDrawer()
        {
            // ESC p pulses drawer pin 0 with an on-time of 25 and an off-time of 250, in the
            // command's time units.
            return Raw(0x1B, 0x70, 0x00, 25, 250);
        }

        /// <summary>
        /// GS v 0 raster bit image in normal mode. Rows are (widthPx + 7) / 8
        /// bytes, MSB-first, 1 = black.</summary>
        public EscPosBuilder RasterImage(int widthPx, int heightPx, byte[] bits)
        {
            // Each limit keeps its value within the two-byte fields: `rowBytes` (up to 0xFFFF) and
            // the height.
            if (widthPx <= 0 || widthPx > 0xFFFF * 8) throw new ArgumentOutOfRangeException(nameof(widthPx));
            if (heightPx <= 0 || heightPx > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(heightPx));
            // Example: 100 px gives 13 bytes per row, with the last 4 bits as padding.
            int rowBytes = (widthPx + 7) / 8;
            // `checked` turns an oversized product into an `OverflowException` instead of a
            // wrapped length.
            int needed = checked(rowBytes * heightPx);
            if (bits == null || bits.Length != needed)
                throw new ArgumentException($"래스터 길이 불일치: 기대 {needed}, 실제 {bits?.Length ?? 0}", nameof(bits));
            Raw(0x1D, 0x76, 0x30, 0x00,
                (byte)(rowBytes & 0xFF), (byte)((rowBytes >> 8) & 0xFF),
                (byte)(heightPx & 0xFF), (byte)((heightPx >> 8) & 0xFF));
            _buf.Write(bits, 0, bits.Length);
            return this;
        }

        /// <summary>ESC * mode 33 (24-dot double density) column graphics: the
        /// image is printed in 24-dot strips, each as its own line. Each column
        /// is 3 bytes, MSB = top. The default line spacing is restored afterwards.</summary>
        public EscPosBuilder ColumnImage(int widthPx, int heightPx, byte[] bits)
        {
            // The limit of 0xFFFF applies because ESC * carries the dot count in two bytes.
            if (widthPx <= 0 || widthPx > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(widthPx));
            if (heightPx <= 0) throw new ArgumentOutOfRangeException(nameof(heightPx));
            int rowBytes = (widthPx + 7) / 8;
            if (bits == null || bits.Length != checked(rowBytes * heightPx))
                throw new ArgumentException($"래스터 길이 불일치: 기대 {rowBytes * heightPx}, 실제 {bits?.Length ?? 0}", nameof(bits));

            Raw(0x1B, 0x33, 0x00); // zero line spacing so strips butt together
            var strip = new byte[widthPx * 3];
            for (int y0 = 0; y0 < heightPx; y0 += 24)
            {
                // The strip is cleared each pass so bits from the previous strip do not leak in.
                // In the last strip, rows beyond the image height stay blank.
                Array.Clear(strip, 0, strip.Length);
                for (int x = 0; x < widthPx; x++)
                    for (int k = 0; k < 24; k++)
                    {
                        int y = y0 + k;
                        if (y >= heightPx) break;
                        // Pixel x is in byte x>>3, bit 7-(x&7); for example, x=10 reads byte 1
                        // shifted right by 5.
                        if (((bits[y * rowBytes + (x >> 3)] >> (7 - (x & 7))) & 1) != 0)
                            strip[x * 3 + (k >> 3)] |= (byte)(0x80 >> (k & 7));
                    }
                // Mode 0x21 is 33, followed by the dot count low byte first.
                Raw(0x1B, 0x2A, 0x21, (byte)(widthPx & 0xFF), (byte)((widthPx >> 8) & 0xFF));
                _buf.Write(strip, 0, strip.Length);
                // LF prints the strip
                Raw(0x0A);
            }
            // restore default line spacing
            Raw(0x1B, 0x32);
            return this;
        }

        /// <summary>Defines a downloaded bit image (GS * x y) and prints it at
        /// normal scale (GS / 0). Data is column-major in 8-pixel bands,
        /// MSB = upper pixel; x and y (in 8-pixel units) are limited to 255
        /// each and x * y to 1536.</summary>
        public EscPosBuilder DownloadedBitImage(int widthPx, int heightPx, byte[] bits)
        {
            int rowBytes = (widthPx + 7) / 8;
            if (bits == null || bits.Length != checked(rowBytes * heightPx))
                throw new ArgumentException("래스터 길이 불일치", nameof(bits));
            int xBytes = rowBytes; // 8-pixel columns horizontally
            int yBytes = (heightPx + 7) / 8; // 8-pixel bands, MSB = upper pixel
            // Example: 384 px by 256 px gives x=48 and y=32, which equals the 1536 limit. A 257 px
            // height adds a band (y=33, 1584) and is rejected. A width of zero or less gives x < 1
            // and is rejected here.
            if (xBytes < 1 || xBytes > 255 || yBytes < 1 || yBytes > 255 || xBytes * yBytes > 1536)
                throw new ArgumentOutOfRangeException(nameof(widthPx), $"GS * 한도 초과: x={xBytes}, y={yBytes}");

            var tile = new byte[xBytes * yBytes * 8];
            // Columns past `widthPx`, up to the next multiple of 8, are zero-filled.
            for (int xb = 0; xb < xBytes * 8; xb++)
                for (int band = 0; band < yBytes; band++)
                {
                    byte b = 0;
                    for (int p = 0; p < 8; p++)
                    {
                        int y = band * 8 + p;
                        if (y >= heightPx) break;
                        if (xb < widthPx && ((bits[y * rowBytes + (xb >> 3)] >> (7 - (xb & 7))) & 1) != 0)
                            b |= (byte)(0x80 >> p);
                    }
                    // The tile is column-major: with yBytes = 3, column 2 band 1 lands at index 7.
                    tile[xb * yBytes + band] = b;
                }

            Raw(0x1D, 0x2A, (byte)xBytes, (byte)yBytes);
            _buf.Write(tile, 0, tile.Length);
            Raw(0x1D, 0x2F, 0x00); // normal scale
            return this;
        }

        public EscPosBuilder Beep(int times = 1)
        {
            // `times` is truncated to one byte.
            return Raw(0x1B, 0x42, (byte)times, 9);
        }

        public byte[] Build() => _buf.ToArray();

        private EscPosBuilder Raw(params byte[] bytes)
        {
            _buf.Write(bytes, 0, bytes.Length);
            return this;
        }

        // ---- EUC-KR display width ----

        public static int DisplayWidth(string s)
        {
            // ASCII text returns its length directly. Other text returns its EUC-KR byte count, so
            // "A가" has width 3.
            if (string.IsNullOrEmpty(s)) return 0;
            bool allAscii = true;
            foreach (char c in s) { if (c >= 0x80) { allAscii = false; break; } }
            if (allAscii) return s.Length;
            return EucKr.GetByteCount(s);
        }

        static bool IsWide(char c)
        {
            if (c < 0x80) return false;
            // The range check answers common Hangul and CJK cases without encoding.
            if (IsWideByRange(c)) return true;
            // fallback: wide when EUC-KR encodes the character in two bytes
            return EucKr.GetByteCount(c.ToString()) == 2;
        }

        static bool IsWideByRange(char c) =>
            (c >= 0xAC00 && c <= 0xD7A3) ||
            (c >= 0x1100 && c <= 0x11FF) ||
            (c >= 0x3130 && c <= 0x318F) ||
            (c >= 0x4E00 && c <= 0x9FFF) ||
            (c >= 0x3040 && c <= 0x30FF) ||
            (c >= 0xFF00 && c <= 0xFF60);

        /// <summary>
        /// `start` and `end` are display columns, not character indexes. A character is kept when
        /// its cumulative end column w satisfies start &lt; w ≤ end, so a wide character straddling
        /// `start` goes to the tail. Example: "가나" with start 1 keeps both characters.
        /// </summary>
        static string TextSubstring(string s, int start, int? end = null)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            int w = 0;
            foreach (char ch in s)
            {
                int cw = IsWide(ch) ? 2 : 1;
                w += cw;
                if (w > start)
                {
                    if (end.HasValue && w > end.Value) break;
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }
    }
}
