using System.Globalization;

namespace SyneVan;

/// Race-day crew manifest as a PDF — an A4 landscape table of the vessel, the voyage and every
/// crew member with their assigned on-board role columns. Built on TinyPdf and drawn entirely here, so
/// this class owns the page geometry, the text wrapping and the column maths; TinyPdf only knows how to
/// place ready-made lines and how to serialise the result.
///
/// Column widths are measured with the drawing engine's own font metrics (TinyPdf.TextWidth), so the
/// table fits the page and never overlaps.
internal static class CrewManifestPdf
{
    /// Output plus how many of the supplied characters the core font could not carry.
    internal readonly record struct Result(byte[] Bytes, int Pages, int LettersLost);

    /// <summary>
    /// Layout measurements, in the same units TinyPdf uses for the page Width and Height.
    /// </summary>
    const double MarginX = 36, MarginTop = 34, MarginBottom = 46;
    const double BodySize = 8.5, HeaderSize = 7.5, CaptionSize = 8;
    const double LineHeight = 10.5, HeaderLineHeight = 9.5;
    const double CellPadX = 5, CellPadY = 4, HeaderPadY = 3.5;
    /// <summary>
    /// A longer cell keeps its first six lines, and TinyPdf.Clamp shortens it to fit the column
    /// width.
    /// </summary>
    const int MaxCellLines = 6;   // a body cell is clamped to this many lines
    const int MaxHeaderLines = 2;
    const double CaptionHeight = 13;
    const double TableGap = 12;    // air between two tables
    const double SignatureHeight = 72;

    internal static Result Build(string boatName,
        IReadOnlyList<(string Label, string Value)> vessel,
        IReadOnlyList<(string Label, string Value)> voyage,
        IReadOnlyList<(string Name, IReadOnlyList<(string Role, string Time)> Roles)> people,
        DateTime generatedAt)
        => new Layout(boatName, generatedAt).Run(vessel, voyage, people);

    /// An empty value prints as a dash, so a gap cannot be mistaken for a line that fell off the sheet.
    static string Dash(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    sealed class Layout
    {
        readonly string _boatName;
        readonly DateTime _generatedAt;
        /// <summary>
        /// Every page is landscape, so each one shares the Width and Height read below.
        /// </summary>
        readonly TinyPdf _pdf = TinyPdf.Landscape();
        readonly double _contentWidth, _bottom;
        TinyPdf.Page _page;
        double _y;

        internal Layout(string boatName, DateTime generatedAt)
        {
            _boatName = (boatName ?? "").Trim();
            _generatedAt = generatedAt;
            // Column widths are fitted to this width, not to the space between the two side
            // margins.
            _contentWidth = _pdf.Width - SignatureHeight;
            _bottom = _pdf.Height - MarginBottom;
            _page = _pdf.AddPage();
            _y = MarginTop;
        }

        internal Result Run(
            IReadOnlyList<(string Label, string Value)> vessel,
            IReadOnlyList<(string Label, string Value)> voyage,
            IReadOnlyList<(string Name, IReadOnlyList<(string Role, string Time)> Roles)> people)
        {
            // Only the boat name, the values, the names and the times count towards LettersLost.
            // Labels and role names are not counted, although they are printed.
            int lost = TinyPdf.CountUnsupported(_boatName);
            foreach (var r in vessel) lost += TinyPdf.CountUnsupported(r.Value);
            foreach (var r in voyage) lost += TinyPdf.CountUnsupported(r.Value);
            foreach (var p in people)
            {
                lost += TinyPdf.CountUnsupported(p.Name);
                foreach (var role in p.Roles) lost += TinyPdf.CountUnsupported(role.Time);
            }

            // Title block: the heading and the rule under it.
            _page.Text(MarginX, _y + 16, "CREW MANIFEST", 18, bold: true);
            _y += 28;
            _page.Line(MarginX, _y, _pdf.Width - MarginX, _y, 1, 0.3);
            _y += 14;

            // The two single-row tables that lead the page: the labels head the columns and the
            // values fill the one row under them.
            DrawTable("VESSEL",
                vessel.Select(r => r.Label).ToList(),
                new List<string[]> { vessel.Select(r => Dash(r.Value)).ToArray() });
            DrawTable("VOYAGE",
                voyage.Select(r => r.Label).ToList(),
                new List<string[]> { voyage.Select(r => Dash(r.Value)).ToArray() });

            if (people.Count == 0)
            {
                // The caption, the note and the space after them are reserved as one block, so
                // "CREW (0)" cannot end a page on its own.
                Need(CaptionHeight + 96);
                Caption("CREW (0)");
                _page.Text(MarginX, _y + 9, "No crew picked for this race yet.", 9, gray: 0.35);
                _y += 24;
            }
            else
            {
                // The role columns are the first person's roles, in their order.
                var roles = people[0].Roles.Select(r => r.Role).ToList();
                var headers = new List<string> { "Crew member" };
                headers.AddRange(roles);

                // One clock-time string per role, or an em dash for a role this person does not hold.
                var rows = new List<string[]>(people.Count);
                foreach (var p in people)
                {
                    var line = new string[headers.Count];
                    line[0] = Dash(p.Name);
                    for (int i = 1; i < line.Length; i++)
                        line[i] = i - 1 < p.Roles.Count ? Dash(p.Roles[i - 1].Time) : Dash(null);
                    rows.Add(line);
                }

                // The 84 kept after the last crew row keeps that row on the same page as the
                // signature, which reserves 72.
                DrawTable($"CREW ({people.Count})", headers, rows, reserveAfter: 84);
            }

            DrawSignature();
            // Footers run after every page exists, so "of N" is the final page count.
            DrawFooters();

            string title = _boatName.Length > 0 ? $"Crew manifest - {_boatName}" : "Crew manifest";
            // The metadata time is UTC, while the printed footer uses generatedAt as passed in.
            return new Result(_pdf.ToBytes(title, DateTime.UtcNow), _pdf.Pages.Count, lost);
        }

        /// Reserve vertical room for what is about to be drawn, turning to a fresh page when it will not
        /// fit. Called once per block with its whole height so a caption and the head of its table can
        /// never be separated by a page break.
        void Need(double height)
        {
            // A fresh page only helps a block no taller than the usable page height. A taller
            // block still runs past _bottom.
            if (_y + height > _bottom) NewPage();
        }

        void NewPage()
        {
            _page = _pdf.AddPage();
            _y = MarginTop;
            // A continuing block says so, so a reader paging through the crew is never in any doubt
            // which table the rows on this page belong to.
            _page.Text(MarginX, _y + 10, "CREW MANIFEST (continued)", 10, bold: true);
            _y += 24;
        }

        void Caption(string text)
        {
            _page.Text(MarginX, _y + 8, text, CaptionSize, bold: true, gray: 0.35);
            _y += CaptionHeight;
        }

        /// One block: an uppercase caption, then a bordered table. A row that would cross the bottom of
        /// the page is carried whole to a fresh one, with its block header row repeated, so no line is
        /// ever split between two sheets.
        void DrawTable(string caption, IReadOnlyList<string> headers, IReadOnlyList<string[]> rows, double reserveAfter = 0)
        {
            // A vessel or voyage list with no entries draws nothing, not even its caption.
            if (headers.Count == 0 || rows.Count == 0) return;

            var widths = ColumnWidths(headers, rows);

            // Pre-wrap everything once, against the column it will land in. The cells are remembered
            // rather than wrapped again on the next page, and the row height falls out of the tallest
            // cell in each row.
            var headerLines = new List<List<string>>(headers.Count);
            double headerHeight = 0;
            for (int c = 0; c < headers.Count; c++)
            {
                var lines = TinyPdf.Clamp(TinyPdf.Wrap(headers[c], widths[c] - 2 * CellPadX, HeaderSize, true),
                    MaxHeaderLines, widths[c] - 2 * CellPadX, HeaderSize, true);
                headerLines.Add(lines);
                headerHeight = Math.Max(headerHeight, lines.Count * HeaderLineHeight + 2 * HeaderPadY);
            }

            var rowCells = new List<List<List<string>>>(rows.Count);
            var rowHeight = new List<double>(rows.Count);
            foreach (var values in rows)
            {
                var cells = new List<List<string>>(headers.Count);
                int tallest = 1;
                for (int c = 0; c < headers.Count; c++)
                {
                    double inner = widths[c] - 2 * CellPadX;
                    var lines = TinyPdf.Clamp(TinyPdf.Wrap(values[c], inner, BodySize, false), MaxCellLines, inner, BodySize, false);
                    cells.Add(lines);
                    tallest = Math.Max(tallest, lines.Count);
                }
                rowCells.Add(cells);
                rowHeight.Add(tallest * LineHeight + 2 * CellPadY);
            }

            // The caption, the header and the first row are reserved together. With a single row,
            // the reserve after it is added too, so this one check covers the whole block.
            Need(CaptionHeight + headerHeight + rowHeight[0] + (rows.Count == 1 ? reserveAfter : 0));
            Caption(caption);
            DrawHeaderRow(widths, headerLines, headerHeight);

            for (int r = 0; r < rows.Count; r++)
            {
                // The reserve travels with the last row, so the signature block can never be pushed
                // onto a page of its own.
                double need = rowHeight[r] + (r == rows.Count - 1 ? reserveAfter : 0);
                // A row taller than a whole page still goes onto a fresh page and overflows it,
                // because there is nowhere else to move it.
                if (_y + need > _bottom)
                {
                    NewPage();
                    // The header row is repeated on each continuation page, but the caption is
                    // not.
                    DrawHeaderRow(widths, headerLines, headerHeight);
                }

                DrawRow(widths, rowCells[r], rowHeight[r]);
            }

            _y += TableGap;
        }

        void DrawHeaderRow(double[] widths, List<List<string>> lines, double height)
        {
            double x = MarginX;
            for (int c = 0; c < widths.Length; c++)
            {
                _page.FillRect(x, _y, widths[c], height, gray: 0.9);   // the one shading in the document
                _page.StrokeRect(x, _y, widths[c], height, 0.5, 0.55);
                for (int ln = 0; ln < lines[c].Count; ln++)
                    _page.Text(x + CellPadX, _y + HeaderPadY + HeaderSize * 0.85 + ln * HeaderLineHeight,
                        lines[c][ln], HeaderSize, bold: true, gray: 0.15);
                x += widths[c];
            }
            _y += height;
        }

        void DrawRow(double[] widths, List<List<string>> cells, double height)
        {
            double x = MarginX;
            for (int c = 0; c < widths.Length; c++)
            {
                _page.StrokeRect(x, _y, widths[c], height, 0.5, 0.55);
                for (int ln = 0; ln < cells[c].Count; ln++)
                    _page.Text(x + CellPadX, _y + CellPadY + BodySize * 0.85 + ln * LineHeight, cells[c][ln], BodySize);
                x += widths[c];
            }
            _y += height;
        }

        /// Column widths. Each column wants its header or its widest value, plus the padding, and can
        /// shrink no further than its longest single word. Measured with the drawing engine's own
        /// metrics, so the table fits the page and never overlaps.
        double[] ColumnWidths(IReadOnlyList<string> headers, IReadOnlyList<string[]> rows)
        {
            int n = headers.Count;
            var wanted = new double[n];      // header/value natural width plus padding
            var floor = new double[n];       // the narrowest the column can go without breaking a word
            for (int c = 0; c < n; c++)
            {
                double natural = TinyPdf.TextWidth(headers[c], HeaderSize, bold: true);
                double narrow = LongestWord(headers[c], HeaderSize, bold: true);
                foreach (var r in rows)
                {
                    natural = Math.Max(natural, TinyPdf.TextWidth(r[c], BodySize));
                    narrow = Math.Max(narrow, LongestWord(r[c], BodySize, bold: false));
                }
                wanted[c] = natural + 2 * CellPadX;
                // The floor is never above the wanted width, so a short value can never force its
                // column wider than it needs.
                floor[c] = Math.Min(narrow + 2 * CellPadX, wanted[c]);
            }

            var widths = (double[])wanted.Clone();
            double total = widths.Sum();
            // Narrow tables are stretched to fill the width in proportion. For example, wanted
            // widths of 100 and 200 with 600 available become 200 and 400.
            if (total <= _contentWidth)
            {
                double scale = _contentWidth / total;
                for (int c = 0; c < n; c++) widths[c] = wanted[c] * scale;
                return widths;
            }

            // Too wide, and even the floors do not fit: scale the floors down to the sheet.
            double floorTotal = floor.Sum();
            if (floorTotal > _contentWidth)
            {
                // Words will overflow here, but the columns keep their floor proportions. For
                // example, floors of 300 and 500 with 600 available become 225 and 375.
                for (int c = 0; c < n; c++) widths[c] = floor[c] * _contentWidth / floorTotal;
                return widths;
            }

            // Otherwise find the column width W where clamping every column to W, between its floor and
            // its natural width, exactly fills the sheet. The natural widths always total more than the
            // sheet (that is this branch's premise) and the floors never more than it, so the span
            // scanned is the exact one.
            double lo = 0, hi = wanted.Max();
            // Forty halvings narrow the search from the widest column to within a tiny fraction of
            // a unit.
            for (int iteration = 0; iteration < 40; iteration++)
            {
                double mid = (lo + hi) / 2, used = 0;
                for (int c = 0; c < n; c++) used += Math.Max(floor[c], Math.Min(wanted[c], mid));
                // The width used only grows as mid grows, which is what makes halving valid.
                if (used > _contentWidth) hi = mid; else lo = mid;
            }
            // Using lo, the side that is not over budget, means the total never exceeds the
            // content width.
            for (int c = 0; c < n; c++) widths[c] = Math.Max(floor[c], Math.Min(wanted[c], lo));
            return widths;
        }

        /// The widest of the natural-size words in a string — the narrowest a column can be while still
        /// breaking it by the word.
        static double LongestWord(string text, double size, bool bold)
        {
            double widest = 0;
            // Splitting on a null separator array breaks the text on any whitespace.
            foreach (string word in (text ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
                widest = Math.Max(widest, TinyPdf.TextWidth(word, size, bold));
            return widest;
        }

        void DrawSignature()
        {
            Need(SignatureHeight);
            // The signature line sits MarginTop plus 8 below the current position, which leaves
            // room to sign above it.
            double lineY = _y + 8 + MarginTop;   // the line signed on
            _page.Line(MarginX, lineY, MarginX + 300, lineY, 0.7, 0.2);
            _page.Text(MarginX, lineY + 10, "Skipper signature", HeaderSize, gray: 0.35);
            _page.Line(MarginX + 340, lineY, MarginX + 490, lineY, 0.7, 0.2);
            _page.Text(MarginX + 340, lineY + 10, "Date", HeaderSize, gray: 0.35);
            // The "Skipper signature" and "Date" captions hang 10 below the line, and drawing
            // resumes just after them.
            _y = lineY + 14;
        }

        void DrawFooters()
        {
            string produced = _generatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            string prefix = (_boatName.Length > 0 ? _boatName + " · " : "") + "crew manifest · generated " + produced + " · SyneVan";
            // The footer sits in the bottom margin, below _bottom, so body content never reaches
            // it.
            double y = _pdf.Height - 22;
            int total = _pdf.Pages.Count;
            for (int i = 0; i < total; i++)
            {
                var page = _pdf.Pages[i];
                string pageNumber = $"Page {i + 1} of {total}";
                page.Line(MarginX, y - 11, _pdf.Width - MarginX, y - 11, 0.5, 0.75);   // rule above the footer
                page.Text(MarginX, y, prefix, HeaderSize, gray: 0.4);
                page.Text(_pdf.Width - MarginX - TinyPdf.TextWidth(pageNumber, HeaderSize), y, pageNumber, HeaderSize, gray: 0.4);
            }
        }
    }
}
