using System.IO.Compression;
using System.Xml.Linq;

namespace SyneVan;

/// <summary>
/// Minimal .xlsx reader: pulls the first worksheet's rows (with shared-string
/// cells resolved) out of the zip's sheet XML, no external library.
/// </summary>
public static class XlsxReader
{
    // main spreadsheet namespace is the default xmlns on workbook parts
    private static readonly XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    // worksheet size limits of the spreadsheet format (rows 1..1048576, columns A..XFD)
    private const int MaxRows = 1048576;
    private const int MaxColumns = 16384;

    /// <summary>Reads the first sheet's rows as lists of cell strings in column
    /// order, missing cells as empty strings and all rows padded to the same
    /// width. Returns an empty list if there is no worksheet; throws if the
    /// stream isn't a zip or the sheet isn't valid XML.</summary>
    public static List<List<string>> ReadFirstSheet(Stream stream)
    {
        // leaveOpen leaves the stream with the caller, who must dispose it.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        var shared = new List<string>();
        var sharedEntry = zip.GetEntry("xl/sharedStrings.xml");
        if (sharedEntry is not null)
        {
            using var s = sharedEntry.Open();
            var doc = XDocument.Load(s);
            // each <si> is one shared string (possibly rich text: several <t>)
            foreach (var si in doc.Descendants(ns + "si"))
                shared.Add(string.Concat(si.Descendants(ns + "t").Select(t => t.Value)));
        }

        // The fallback takes the first matching entry in zip order, which need not be the
        // workbook's first sheet.
        var sheetEntry = zip.GetEntry("xl/worksheets/sheet1.xml")
                         ?? zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                                                            && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        if (sheetEntry is null) return new List<List<string>>();

        using var sheetStream = sheetEntry.Open();
        var sheet = XDocument.Load(sheetStream);

        var rows = new List<List<string>>();
        int maxCols = 0;
        int nextImplicitIndex = 0;

        foreach (var rowEl in sheet.Descendants(ns + "row"))
        {
            // r is 1-based; honour gap positions instead of appending in element order
            int rowIndex = (int?)rowEl.Attribute("r") ?? (nextImplicitIndex + 1);
            // Skipped rows do not advance nextImplicitIndex.
            if (rowIndex > MaxRows) continue;
            while (rows.Count < rowIndex - 1) rows.Add(new List<string>());   // fill gaps with empty rows

            var cells = new Dictionary<int, string>();   // col index -> value, for this row only
            int highestCol = -1;

            foreach (var c in rowEl.Elements(ns + "c"))
            {
                var refAttr = (string?)c.Attribute("r") ?? "";
                // Only the leading letters count, so "B7" gives 1. Cells with no r get -1 and are
                // dropped.
                int col = ColumnIndex(refAttr);
                if (col < 0 || col >= MaxColumns) continue;

                var type = (string?)c.Attribute("t");
                string value;
                if (type == "inlineStr")
                    value = string.Concat(c.Descendants(ns + "t").Select(t => t.Value));
                else
                {
                    var raw = c.Element(ns + "v")?.Value ?? "";
                    // An out-of-range or unparsable shared index keeps the raw text.
                    if (type == "s" && int.TryParse(raw, out var si) && si >= 0 && si < shared.Count)
                        value = shared[si];
                    else
                        value = raw;   // numbers, booleans, formula cached values, empties
                }
                // If a column repeats within a row, the later cell wins.
                cells[col] = value;
                if (col > highestCol) highestCol = col;
            }

            var rowCells = new List<string>();
            for (int c = 0; c <= highestCol; c++) rowCells.Add(cells.TryGetValue(c, out var v) ? v : "");
            if (rowCells.Count > maxCols) maxCols = rowCells.Count;

            rows.Add(rowCells);
            nextImplicitIndex = rowIndex;
        }

        // pad ragged rows so callers can index columns without bounds checks
        foreach (var r in rows)
            while (r.Count < maxCols) r.Add("");

        // strip trailing fully-empty rows
        while (rows.Count > 0 && rows[^1].All(string.IsNullOrEmpty))
            rows.RemoveAt(rows.Count - 1);

        return rows;
    }

    /// <summary>The "A" in "A1" -> 0, "Z" -> 25, "AA" -> 26. Returns -1 if the ref
    /// has no column letters (shouldn't happen for a populated cell).</summary>
    private static int ColumnIndex(string cellRef)
    {
        int n = 0;
        bool any = false;
        foreach (var ch in cellRef)
        {
            // Bijective base 26. "AA" gives 1*26+1 = 27, which is index 26. "XFD" gives 16384,
            // which is index 16383.
            if (ch >= 'A' && ch <= 'Z') { n = n * 26 + (ch - 'A' + 1); any = true; }
            else if (ch >= 'a' && ch <= 'z') { n = n * 26 + (ch - 'a' + 1); any = true; }
            else break;
            // Stopping early keeps long letter runs from overflowing. "XFE" reaches 16385 and
            // returns -1.
            if (n > MaxColumns) return -1;
        }
        return any ? n - 1 : -1;
    }
}
