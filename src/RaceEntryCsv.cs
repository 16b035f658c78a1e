/*
 * Turns CSV text into race-entry rows. SplitRows breaks the text into fields, handling quotes.
 * ParseRows then tries each of the first rows as a header holding a name column and reads the data
 * rows beneath it. Header cells are normalized to lowercase letters, digits and '#', then matched
 * against fixed candidate lists in priority order. When no header yields entries, the raw rows are
 * returned so ParseWithNameColumn can re-parse using a column index the user chose.
 */
namespace SyneVan;

// Pure CSV-parse logic for race entries, with no file I/O and no UI.
internal static class RaceEntryCsv
{
    /// <summary>
    /// Candidates are tried in this order, not column order, so a sheet with both "Boat" and "Name"
    /// columns uses "Name".
    /// </summary>
    private static readonly string[] NameCandidates = { "name", "boatname", "yacht", "yachtname", "boat" };
    /// <summary>
    /// A header sitting below row 20 is never detected, and the result falls back to a manual pick.
    /// </summary>
    private const int HeaderScanLimit = 20;

    /// <summary>
    /// BoatType is not passed by ParseFromHeader, so parsed rows keep the empty default.
    /// </summary>
    internal record Row(string Name, string SailNumber, string Class,
                        HandicapType Type, double Rating, bool HasRating, bool HasType,
                        string BoatType = "");

    // NeedsManualPick: no header row with a name column yielded entries. The caller
    // lets the user pick a column and re-parses with ParseWithNameColumn.
    internal record ParseOutcome(List<Row> Rows, List<List<string>> RawRows, bool NeedsManualPick);

    public static ParseOutcome Parse(string text) => ParseRows(SplitRows(text));

    public static ParseOutcome ParseRows(List<List<string>> rows)
    {
        // Empty input has nothing to pick from, so no manual pick is requested.
        if (rows.Count == 0)
            return new ParseOutcome(new List<Row>(), rows, NeedsManualPick: false);

        int limit = Math.Min(rows.Count, HeaderScanLimit);
        for (int r = 0; r < limit; r++)
        {
            var norm = rows[r].Select(NormalizeHeader).ToList();
            int nameIdx = FirstIndex(norm, NameCandidates);
            if (nameIdx < 0) continue;

            var parsed = ParseFromHeader(rows, r, nameIdx, norm);
            // A name header that yields zero entries, for example because it is the last row, does
            // not end the scan; later rows are still tried.
            if (parsed.Count > 0)
                return new ParseOutcome(parsed, rows, NeedsManualPick: false);
        }

        return new ParseOutcome(new List<Row>(), rows, NeedsManualPick: true);
    }

    public static List<Row> ParseWithNameColumn(List<List<string>> rows, int nameColumnIndex)
    {
        if (nameColumnIndex < 0) return new List<Row>();

        // headerIdx is the first row whose cell in the chosen column normalizes to a name
        // candidate. If none matches it stays -1, headers stay empty and every row is read as data
        // with only the name filled in.
        int headerIdx = -1;
        for (int r = 0; r < rows.Count; r++)
        {
            if (nameColumnIndex >= rows[r].Count) continue;
            string hdr = NormalizeHeader(rows[r][nameColumnIndex]);
            if (NameCandidates.Contains(hdr)) { headerIdx = r; break; }
        }

        List<string> headers = headerIdx >= 0
            ? rows[headerIdx].Select(NormalizeHeader).ToList()
            : new List<string>();

        return ParseFromHeader(rows, headerIdx, nameColumnIndex, headers);
    }

    // headerRowIndex = -1 when there is no header row, so every row is data.
    private static List<Row> ParseFromHeader(List<List<string>> rows, int headerRowIndex,
                                              int idxName, List<string> headers)
    {
        // A missing column gives -1, so Get returns "" for it and the row gets empty text and a
        // default rating.
        int sailIdx  = FirstIndex(headers, "sail", "sailno", "sailnumber", "sail#", "number");
        int classIdx = FirstIndex(headers, "class", "division", "fleet", "ircclass");
        int typeIdx  = FirstIndex(headers, "type", "handicap", "handicaptype", "ratingtype", "system");
        int ratingIdx= FirstIndex(headers, "rating", "tcc", "irctcc", "ircrating", "phrfrating", "phrf");
        var parsed = new List<Row>();

        for (int r = headerRowIndex >= 0 ? headerRowIndex + 1 : 0; r < rows.Count; r++)
        {
            var cols = rows[r];
            string name = Get(cols, idxName);
            // Rows with a blank name cell are skipped rather than added.
            if (string.IsNullOrWhiteSpace(name)) continue;
            string sail = Get(cols, sailIdx);
            string cls  = Get(cols, classIdx);
            string typeStr   = Get(cols, typeIdx);
            string ratingStr = Get(cols, ratingIdx);

            var (type, rating, hasR, hasT) = ResolveRating(typeStr, ratingStr);
            parsed.Add(new Row(name.Trim(), sail.Trim(), cls.Trim(), type, rating, hasR, hasT));
        }

        return parsed;
    }

    // Rating defaults to 1.0 when absent/unparseable — "no rating given" is the common CSV shape.
    internal static (HandicapType Type, double Rating, bool HasRating, bool HasType) ResolveRating(string? typeStr, string? ratingStr)
    {
        bool hasRating = TryParseDouble(ratingStr, out double rating);
        if (!hasRating) rating = 1.0;

        string t = (typeStr ?? "").Trim().ToUpperInvariant();
        HandicapType type;
        bool hasType = true;
        // Matching uses Contains and IRC is checked first, so "IRC TCC" gives IRC, and so does a
        // cell naming both systems.
        if (t.Contains("IRC"))
            type = HandicapType.IRC;
        else if (t.Contains("PHRF"))
            type = HandicapType.PHRF;
        else
        {
            // With no usable type cell, rating 1.023 gives IRC and rating 120 gives PHRF. A
            // missing rating defaults to 1.0, so it gives IRC, with HasType false in every such
            // case.
            type = rating > 2.0 ? HandicapType.PHRF : HandicapType.IRC;
            hasType = false;
        }

        return (type, rating, hasRating, hasType);
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "1.023" parses, but a quoted "1,023" fails and falls
    /// back to 1.0.
    /// </summary>
    private static bool TryParseDouble(string? s, out double value) =>
        double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// An index of -1 or one past a short row yields "" instead of throwing.
    /// </summary>
    private static string Get(List<string> cols, int idx) => (idx >= 0 && idx < cols.Count) ? cols[idx] : "";

    private static int FirstIndex(List<string> headers, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            int found = headers.IndexOf(c);
            if (found >= 0) return found;
        }
        return -1;
    }

    private static string NormalizeHeader(string? h)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char ch in (h ?? "").ToLowerInvariant())
            if (char.IsLetterOrDigit(ch) || ch == '#') sb.Append(ch);
        return sb.ToString();
    }

    private static List<List<string>> SplitRows(string text)
    {
        var rows = new List<List<string>>();
        var current = new List<string>();
        var field = new System.Text.StringBuilder();

        void EndField() { current.Add(field.ToString()); field.Clear(); }
        // Rows whose fields are all blank are dropped, so RawRows indices need not match line
        // numbers in the text.
        void EndRow()   { EndField(); if (current.Any(s => !string.IsNullOrWhiteSpace(s))) rows.Add(current); current = new(); }

        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes is an escaped quote, so "a""b" yields a"b. A
                    // quote in the middle of an unquoted field also starts quoting.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') EndField();
            else if (c == '\r') { /* skip */ }
            else if (c == '\n') EndRow();
            else field.Append(c);
        }
        // This flushes the last row when the text has no trailing newline. An unterminated quote
        // simply ends at the end of the text.
        if (field.Length > 0 || current.Count > 0) EndRow();
        return rows;
    }
}
