namespace SyneVan;

// Pure CSV → boat-rota import logic: the text is parsed, each column is mapped
// to a field, and the rows are planned and then applied to the rota.
// All side-effect-free statics so it is unit-testable without touching the race or the UI.
public static class BoatCsvImport
{
    /// <summary>Rating is stored as a bare number; values within this of each other are "the same".</summary>
    public const double RatingEpsilon = 0.0005;

    /// <summary>What a mapped column is for.</summary>
    public enum Field { Skip, Name, SailNumber, Class, Type, Rating }

    public static string Label(Field f) => f switch
    {
        Field.Skip => "(skip column)",
        Field.Name => "Boat name",
        Field.SailNumber => "Sail number",
        Field.Class => "Class",
        Field.Type => "Handicap type (IRC/PHRF)",
        Field.Rating => "Rating",
        _ => f.ToString(),
    };

    /// <summary>Parse CSV text into headers + raw rows. See <see cref="FromRawRows"/>.</summary>
    public static (List<string> Headers, List<List<string>> Body) Parse(string text) => FromRawRows(SplitCsv(text));

    /// <summary>Take already-split rows, drop blank lines, use the first as headers,
    /// pad/trim every other row to the header width, return (headers, remaining rows).</summary>
    public static (List<string> Headers, List<List<string>> Body) FromRawRows(List<List<string>> allRows)
    {
        // Rows whose cells are all empty are dropped, including the one-cell row made by a blank
        // line. This happens before the header is chosen, so leading blank lines never become the
        // header.
        allRows.RemoveAll(r => r.All(string.IsNullOrEmpty));
        if (allRows.Count == 0) return (new(), new());

        var headers = allRows[0].Select(h => (h ?? "").Trim()).ToList();
        var body = allRows.Skip(1).ToList();
        foreach (var r in body)
        {
            while (r.Count < headers.Count) r.Add("");
            // Cells beyond the header width are discarded, so every body row ends up exactly as
            // wide as the headers.
            if (r.Count > headers.Count) r.RemoveRange(headers.Count, r.Count - headers.Count);
        }
        return (headers, body);
    }

    private static List<List<string>> SplitCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        bool inQ = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (inQ)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote is an escaped literal quote, so "a""b" gives
                    // a"b. Any other quote closes the quoted section, and later characters are
                    // appended to the same cell.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQ = false;
                }
                else cell.Append(ch);
                continue;
            }
            // A quote opens a quoted cell only at the start of a cell; a quote in the middle of an
            // unquoted cell is kept as text.
            if (ch == '"' && cell.Length == 0) { inQ = true; continue; }
            if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); continue; }
            if (ch == '\n' || ch == '\r')
            {
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row);
                row = new();
                // A CRLF pair ends one row, not two, because the '\n' is skipped here. A lone '\r'
                // or '\n' also ends a row.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                continue;
            }
            cell.Append(ch);
        }
        // Flushes a last row that has no trailing newline. A trailing newline leaves the cell and
        // row empty, so no extra row is added.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    /// <summary>Match headers to <see cref="Field"/>s by keyword, since exact header
    /// strings are not guaranteed.</summary>
    public static List<Field> AutoDetect(IReadOnlyList<string> headers)
    {
        var result = new List<Field>(headers.Count);
        var assigned = new HashSet<Field>();
        foreach (var raw in headers)
        {
            var h = (raw ?? "").Trim().ToLowerInvariant();
            Field f = Field.Skip;
            if (h.Length > 0)
            {
                // The order of these tests decides the field. "Sail No" is checked before the name
                // keywords, so it is never taken as a name. "PHRF Rating" maps to Rating, not
                // Type.
                if (h.Contains("sail") && (h.Contains("no") || h.Contains("num") || h.Contains("#"))) f = Field.SailNumber;
                else if (h.Contains("rating") || h.Contains("tcc") || h.Contains("tcf") || h.Contains("phrf")) f = Field.Rating;
                else if (h.Contains("class") || h.Contains("division") || h == "div") f = Field.Class;
                else if (h.Contains("handicap") || h == "type" || h == "system") f = Field.Type;
                else if (h.Contains("boat") || h.Contains("yacht") || h.Contains("vessel") || h.Contains("name")) f = Field.Name;
            }
            // Only the first header that maps to a field keeps it, and later headers with the same
            // field become Skip. Each field therefore reads from at most one column.
            if (f != Field.Skip && !assigned.Add(f)) f = Field.Skip; // first match wins; no duplicates
            result.Add(f);
        }
        return result;
    }

    /// <summary>What will happen to one imported row.</summary>
    public enum RowOutcome { Add, Update, Skip }

    public record RowPlan(int RowIndex, RowOutcome Outcome, Guid? ExistingId, ParsedRow Parsed, string? SkipReason);

    public record ParsedRow(string Name, string SailNo, string Class, HandicapType Type, double Rating, bool HasType, bool HasRating);

    /// <summary>Decide, per row, add / update / skip.
    /// Matching is by sail number; an unmatched named row becomes a new
    /// boat, an unmatched unnamed row is skipped.</summary>
    /// <param name="existing">The target profile's current boat rota.</param>
    /// <param name="rows">Body rows, already mapped by <paramref name="mapping"/>.</param>
    public static List<RowPlan> Plan(IReadOnlyList<Competitor> existing, IReadOnlyList<IReadOnlyList<string>> rows, IReadOnlyList<Field> mapping)
    {
        var plans = new List<RowPlan>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
        {
            var p = ParseRow(rows[i], mapping);
            var key = NormalizeKey(p.SailNo);
            bool hasName = !string.IsNullOrWhiteSpace(p.Name);
            // A row with neither a sail number nor a name cannot be matched or added, so it is
            // skipped.
            if (key.Length == 0 && !hasName)
            {
                plans.Add(new(i, RowOutcome.Skip, null, p, "No sail number and no boat name"));
                continue;
            }
            // Sail numbers are compared ignoring case and whitespace, so "gbr 123" matches
            // "GBR123". If several boats share a key, only the first one in the rota is updated.
            Competitor? match = key.Length > 0 ? existing.FirstOrDefault(c => NormalizeKey(c.SailNumber) == key) : null;
            if (match != null)
                plans.Add(new(i, RowOutcome.Update, match.Id, p, null));
            else if (hasName)
                plans.Add(new(i, RowOutcome.Add, null, p, null));
            else
                plans.Add(new(i, RowOutcome.Skip, null, p, "No matching sail number and no name to add as new"));
        }
        return plans;
    }

    /// <summary>Tally a plan for the success banner.</summary>
    public record ImportResult(int Added, int Updated, int Skipped);

    public static ImportResult Summarise(IEnumerable<RowPlan> plans)
    {
        int a = 0, u = 0, s = 0;
        foreach (var p in plans)
        {
            switch (p.Outcome)
            {
                case RowOutcome.Add: a++; break;
                case RowOutcome.Update: u++; break;
                case RowOutcome.Skip: s++; break;
            }
        }
        return new(a, u, s);
    }

    /// <summary>Should an imported rating replace an existing one?
    /// Don't overwrite a real rating with an 'unrated' placeholder of 1.0.</summary>
    public static bool RatingWorthTaking(double imported, double existing)
        => !(Math.Abs(imported - 1.0) < RatingEpsilon && existing > 0 && Math.Abs(existing - 1.0) >= RatingEpsilon);

    /// <summary>Apply a plan to the target profile's rota. Updates are field-level
    /// (a missing column never blanks existing data). Marks touched
    /// rows in this race.</summary>
    public static ImportResult Apply(List<Competitor> existing, IReadOnlyList<RowPlan> plans)
    {
        // Apply keeps its own tallies instead of calling Summarise, because an update whose boat
        // is missing is counted as a skip here.
        int a = 0, u = 0, s = 0;
        foreach (var plan in plans)
        {
            switch (plan.Outcome)
            {
                case RowOutcome.Update:
                {
                    var c = existing.FirstOrDefault(x => x.Id == plan.ExistingId);
                    // The boat planned for update is no longer in the rota, so the row is counted
                    // as skipped instead of updated.
                    if (c == null) { s++; break; }
                    var p = plan.Parsed;
                    // A name that differs only in case is left alone, so the existing
                    // capitalisation is kept.
                    if (!string.IsNullOrWhiteSpace(p.Name) && !string.Equals(c.Name, p.Name, StringComparison.OrdinalIgnoreCase))
                        c.Name = p.Name;
                    if (!string.IsNullOrWhiteSpace(p.Class)) c.Class = p.Class;
                    // A placeholder 'unrated' value must not overwrite a real rating.
                    if (p.HasRating && RatingWorthTaking(p.Rating, c.Rating))
                    {
                        // The handicap type changes only together with an accepted rating, so a
                        // type is never paired with a rating it did not come with.
                        if (p.HasType) c.Type = p.Type;
                        c.Rating = p.Rating;
                    }
                    c.InThisRace = true;
                    u++;
                    break;
                }
                case RowOutcome.Add:
                {
                    var p = plan.Parsed;
                    existing.Add(new Competitor
                    {
                        Name = p.Name,
                        SailNumber = p.SailNo,
                        Class = p.Class,
                        Type = p.HasType ? p.Type : HandicapType.IRC,
                        Rating = p.HasRating ? p.Rating : 1.0,
                        InThisRace = true,
                    });
                    a++;
                    break;
                }
                case RowOutcome.Skip: s++; break;
            }
        }
        return new(a, u, s);
    }

    private static ParsedRow ParseRow(IReadOnlyList<string> row, IReadOnlyList<Field> mapping)
    {
        string name = "", sail = "", cls = "";
        HandicapType type = HandicapType.IRC;
        double rating = 0;
        bool hasType = false, hasRating = false;

        // Rows and the mapping may differ in length, and cells without a mapping entry are
        // ignored.
        int n = Math.Min(mapping.Count, row.Count);
        for (var i = 0; i < n; i++)
        {
            var v = (row[i] ?? "").Trim();
            // Empty cells are ignored. Because of this, an update never blanks an existing field.
            if (v.Length == 0) continue;
            switch (mapping[i])
            {
                case Field.Name: name = v; break;
                case Field.SailNumber: sail = v; break;
                case Field.Class: cls = v; break;
                case Field.Type:
                {
                    var up = v.ToUpperInvariant();
                    // PHRF is tested before IRC, so a cell containing both is read as PHRF.
                    // Unrecognised text leaves hasType false.
                    if (up.Contains("PHRF")) { type = HandicapType.PHRF; hasType = true; }
                    else if (up.Contains("IRC")) { type = HandicapType.IRC; hasType = true; }
                    break;
                }
                case Field.Rating:
                    // Invariant culture is tried first, so "1.025" parses the same everywhere.
                    // Current culture is the fallback for decimal commas, such as "1,025" in some
                    // locales. Zero or negative values count as no rating.
                    if (double.TryParse(v, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double rn) && rn > 0)
                    { rating = rn; hasRating = true; }
                    else if (double.TryParse(v, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.CurrentCulture, out double rc) && rc > 0)
                    { rating = rc; hasRating = true; }
                    break;
            }
        }

        return new(name, sail, cls, type, rating, hasType, hasRating);
    }

    private static string NormalizeKey(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
            if (!char.IsWhiteSpace(ch)) sb.Append(char.ToUpperInvariant(ch));
        return sb.ToString();
    }

    /// <summary>Enum values, ordered for the mapping picker cells.</summary>
    public static readonly Field[] AllFields = (Field[])Enum.GetValues(typeof(Field));
}
