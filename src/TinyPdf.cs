using System.Globalization;
using System.Text;

namespace SyneVan;

/// <summary>
/// A small PDF 1.4 writer: pages of one size, text in the standard Helvetica and Helvetica-Bold
/// fonts (WinAnsiEncoding, so Western European letters only), lines and rectangles in grey.
/// Coordinates are points from the top-left corner of the page; text is placed by its baseline.
/// A letter the fonts cannot carry is drawn as "?" (see <see cref="CountUnsupported"/>).
/// </summary>
internal sealed class TinyPdf
{
    /// <summary>Page width and height in points.</summary>
    public double Width { get; }
    public double Height { get; }

    readonly List<Page> _pages = new();
    public IReadOnlyList<Page> Pages => _pages;

    TinyPdf(double width, double height) { Width = width; Height = height; }

    /// <summary>A document of A4 landscape pages (842 × 595 pt).</summary>
    public static TinyPdf Landscape() => new(842, 595);

    public Page AddPage()
    {
        var page = new Page(this);
        _pages.Add(page);
        return page;
    }

    /// <summary>One page's drawing operations, as a PDF content stream.</summary>
    public sealed class Page
    {
        readonly TinyPdf _doc;
        internal readonly StringBuilder Content = new();
        internal Page(TinyPdf doc) { _doc = doc; }

        /// <summary>Text with its baseline at y; gray 0 is black, 1 white.</summary>
        public void Text(double x, double y, string s, double size, bool bold = false, double gray = 0)
        {
            if (string.IsNullOrEmpty(s)) return;
            Content.Append("BT ").Append(bold ? "/F2 " : "/F1 ").Append(N(size)).Append(" Tf ")
                .Append(N(gray)).Append(" g ").Append(N(x)).Append(' ').Append(N(_doc.Height - y)).Append(" Td (");
            foreach (var b in Encode(s))
            {
                if (b == '(' || b == ')' || b == '\\') Content.Append('\\').Append((char)b);
                else if (b < 0x20 || b > 0x7E) Content.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                else Content.Append((char)b);
            }
            Content.Append(") Tj ET\n");
        }

        public void Line(double x1, double y1, double x2, double y2, double width, double gray)
        {
            Content.Append("q ").Append(N(width)).Append(" w ").Append(N(gray)).Append(" G ")
                .Append(N(x1)).Append(' ').Append(N(_doc.Height - y1)).Append(" m ")
                .Append(N(x2)).Append(' ').Append(N(_doc.Height - y2)).Append(" l S Q\n");
        }

        /// <summary>A filled rectangle whose top-left corner is (x, y).</summary>
        public void FillRect(double x, double y, double w, double h, double gray)
        {
            Content.Append("q ").Append(N(gray)).Append(" g ").Append(Rect(x, y, w, h)).Append(" f Q\n");
        }

        /// <summary>A rectangle outline whose top-left corner is (x, y).</summary>
        public void StrokeRect(double x, double y, double w, double h, double lineWidth, double gray)
        {
            Content.Append("q ").Append(N(lineWidth)).Append(" w ").Append(N(gray)).Append(" G ")
                .Append(Rect(x, y, w, h)).Append(" S Q\n");
        }

        string Rect(double x, double y, double w, double h) =>
            $"{N(x)} {N(_doc.Height - y - h)} {N(w)} {N(h)} re";
    }

    // ─── letters and their widths ──────────────────────────────────────────

    /// <summary>The characters of WinAnsiEncoding codes 0x80–0x9F ('\0' where the code is unused).</summary>
    const string Win80 = "\u20AC\0\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\0\u017D\0"
                       + "\0\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\0\u017E\u0178";

    /// <summary>The WinAnsi code of a character, or -1 when the standard fonts cannot carry it.</summary>
    static int CodeOf(int rune)
    {
        if (rune >= 0x20 && rune <= 0x7E) return rune;
        if (rune >= 0xA0 && rune <= 0xFF) return rune;
        if (rune >= 0x80 && rune <= 0xFFFF)
        {
            int i = Win80.IndexOf((char)rune);
            if (i >= 0 && rune != 0) return 0x80 + i;
        }
        return -1;
    }

    /// <summary>Tabs and line breaks print as a space; every other control counts as unsupported.</summary>
    static bool IsSpaceLike(int rune) => rune is '\t' or '\n' or '\r';

    /// <summary>The bytes a string prints as: unsupported letters become '?'.</summary>
    static IEnumerable<byte> Encode(string s)
    {
        foreach (var r in s.EnumerateRunes())
        {
            int code = IsSpaceLike(r.Value) ? ' ' : CodeOf(r.Value);
            yield return (byte)(code < 0 ? '?' : code);
        }
    }

    /// <summary>How many letters of s the standard fonts cannot carry (each prints as "?").</summary>
    public static int CountUnsupported(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int n = 0;
        foreach (var r in s.EnumerateRunes())
            if (!IsSpaceLike(r.Value) && CodeOf(r.Value) < 0) n++;
        return n;
    }

    /// <summary>Width of s in points at the given size, as printed.</summary>
    public static double TextWidth(string? s, double size, bool bold = false)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        var widths = bold ? BoldWidths : RegularWidths;
        int units = 0;
        foreach (var b in Encode(s)) units += widths[b - 32];
        return units * size / 1000.0;
    }

    /// <summary>
    /// Breaks s into lines no wider than width, at spaces and at its own line breaks. A single
    /// word wider than width keeps a line of its own (see <see cref="Clamp"/>). Always at least one line.
    /// </summary>
    public static List<string> Wrap(string? s, double width, double size, bool bold)
    {
        var lines = new List<string>();
        foreach (var paragraph in (s ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && TextWidth(candidate, size, bold) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = candidate;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Keeps the first max lines, ending the last kept one with "…" when lines were dropped, and
    /// shortens any line wider than width to fit, with "…".
    /// </summary>
    public static List<string> Clamp(List<string> lines, int max, double width, double size, bool bold)
    {
        var kept = lines.Take(Math.Max(1, max)).ToList();
        if (kept.Count == 0) kept.Add("");
        for (int i = 0; i < kept.Count; i++)
        {
            bool cut = i == kept.Count - 1 && lines.Count > kept.Count;
            if (cut || TextWidth(kept[i], size, bold) > width)
                kept[i] = Shorten(kept[i], width, size, bold);
        }
        return kept;
    }

    // The longest start of s that fits width together with a trailing "…".
    static string Shorten(string s, double width, double size, bool bold)
    {
        const string Ellipsis = "…";
        var t = s.TrimEnd();
        while (t.Length > 0 && TextWidth(t + Ellipsis, size, bold) > width)
        {
            t = t[..^1];
            // Never leave half of a surrogate pair behind.
            if (t.Length > 0 && char.IsHighSurrogate(t[^1])) t = t[..^1];
        }
        return t.TrimEnd() + Ellipsis;
    }

    // ─── serialising ────────────────────────────────────────────────────────

    /// <summary>The finished PDF file, with the title and creation time in its document information.</summary>
    public byte[] ToBytes(string title, DateTime created)
    {
        if (_pages.Count == 0) AddPage();
        var objects = new List<string>();   // object n is objects[n - 1]
        int pagesStart = 6;                  // 1 catalog, 2 pages, 3-4 fonts, 5 info
        var kids = string.Join(" ", _pages.Select((_, i) => $"{pagesStart + 2 * i} 0 R"));

        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objects.Add($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} /MediaBox [0 0 {N(Width)} {N(Height)}] >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        var utc = created.Kind == DateTimeKind.Local ? created.ToUniversalTime() : created;
        objects.Add($"<< /Title {TextString(title ?? "")} /Producer (SyneVan) /CreationDate (D:{utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}Z) >>");
        for (int i = 0; i < _pages.Count; i++)
        {
            int contentObj = pagesStart + 2 * i + 1;
            objects.Add($"<< /Type /Page /Parent 2 0 R /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentObj} 0 R >>");
            var content = _pages[i].Content.ToString();   // ASCII only: Text escapes every other byte
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
        }

        var latin1 = Encoding.Latin1;
        using var ms = new MemoryStream();
        void Write(string text) { var b = latin1.GetBytes(text); ms.Write(b, 0, b.Length); }

        Write("%PDF-1.4\n%\u00E2\u00E3\u00CF\u00D3\n");
        var offsets = new long[objects.Count];
        for (int i = 0; i < objects.Count; i++)
        {
            offsets[i] = ms.Position;
            Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        long xref = ms.Position;
        var sb = new StringBuilder();
        sb.Append("xref\n0 ").Append(objects.Count + 1).Append('\n');
        sb.Append("0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        sb.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 5 0 R >>\n");
        sb.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
        Write(sb.ToString());
        return ms.ToArray();
    }

    /// <summary>A document-information string in UTF-16BE, so any title survives.</summary>
    static string TextString(string s)
    {
        var sb = new StringBuilder("<FEFF");
        foreach (var b in Encoding.BigEndianUnicode.GetBytes(s)) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        return sb.Append('>').ToString();
    }

    static string N(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Helvetica advance widths (1/1000 em) for WinAnsi codes 32–255, from Adobe's AFM; 0 = no glyph.</summary>
    static readonly short[] RegularWidths =
    {
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 0,
        556, 0, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
        0, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 0, 500, 667,
        278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,
        400, 584, 333, 333, 333, 578, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,
        667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
        556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500,
    };

    /// <summary>Helvetica-Bold advance widths (1/1000 em) for WinAnsi codes 32–255, from Adobe's AFM; 0 = no glyph.</summary>
    static readonly short[] BoldWidths =
    {
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 0,
        556, 0, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
        0, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 0, 500, 667,
        278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,
        400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,
        722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
        556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,
        611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556,
    };
}
