/*
 * Draws a watch chart onto a MAUI Graphics canvas. It starts with a title and legend, then
 * optional off-watch and roles-note bands, then a header with crew names and optional positions,
 * then one table row per chart row. Each table row has a time cell, an optional event cell, one
 * coloured cell per crew column and an on-watch count. The constructor fixes every dimension from
 * the compact and showRoles flags and measures a single crew column width. Width and Height add up
 * the same constants that Draw steps through, so a host can size the view before drawing. Draw
 * moves a y cursor downward, and each cell helper sets the canvas fill, stroke and font properties
 * it uses before drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;
using Font = Microsoft.Maui.Graphics.Font;

namespace SyneVan;

public sealed class WatchChartDrawable : IDrawable
{
    /// <summary>
    /// Drawn in list order, one table row each; Height grows by RowH per entry.
    /// </summary>
    private readonly List<WatchChart.ChartRow> rows;
    /// <summary>
    /// The number of names sets the number of crew columns in the header, in Width and in the
    /// column x offsets.
    /// </summary>
    private readonly List<string> names;
    /// <summary>
    /// Read by the same column index as names when showRoles is true, so it must then have at least
    /// as many entries as names.
    /// </summary>
    private readonly List<string> positions;
    private readonly string title;
    private readonly string legend;
    /// <summary>
    /// Stored as "" when null, which makes CrewOutBand zero and removes the off-watch line.
    /// </summary>
    private readonly string notOnWatch;
    /// <summary>
    /// Forced to "" when showRoles is false, so the roles note disappears together with the
    /// position row.
    /// </summary>
    private readonly string rolesNote;

    // Layout
    private const float HeaderNameH = 34;  // crew name row
    private const float HeaderPosH = 22;  // position row (only when showRoles)
    private const float TitleH = 30;  // chart title
    private const float LegendH = 20;  // legend line
    private const float CrewOutH = 24;  // off-watch crew line (0 if none)
    private const float NoteH = 18;  // roles note (0 if off)
    /// <summary>
    /// Set only in the constructor from the compact flag.
    /// </summary>
    private readonly float ColTime;
    private readonly float ColEvent;
    private readonly float ColCount;
    private readonly float RowH;
    private readonly float Pad;
    private readonly float crewColW;
    private readonly bool showRoles;

    public WatchChartDrawable(List<WatchChart.ChartRow> rows, List<string> names, List<string> positions,
        string title, string legend, string notOnWatch, string rolesNote,
        bool showRoles = true, bool compact = false)
    {
        ColTime = compact ? 58 : 56;
        // A zero ColEvent is the signal Draw checks before drawing the event header and cells.
        ColEvent = compact ? 0 : 105;   // event column only in non-compact mode
        ColCount = compact ? 28 : 36;
        RowH = compact ? 24 : 30;
        Pad = compact ? 6 : 12;
        this.rows = rows;
        this.names = names;
        this.positions = positions;
        this.title = title;
        this.legend = legend;
        this.notOnWatch = notOnWatch ?? "";
        this.rolesNote = showRoles ? (rolesNote ?? "") : "";
        this.showRoles = showRoles;
        // Positions are swapped for an empty list when roles are hidden, so unused position text
        // cannot widen the columns; the width range is 36–40 compact and 64–132 otherwise.
        crewColW = ComputeCrewColWidth(this.names,
            showRoles ? this.positions : new List<string>(),
            compact ? 36 : 64, compact ? 40 : 132);
    }

    /// <summary>
    /// One crew column width shared by all columns. Just wide enough for the widest
    /// name/position, clamped to the given range; past the cap, header text shrinks to fit
    /// (see HeaderCell).
    /// </summary>
    private static float ComputeCrewColWidth(List<string> names, List<string> positions,
        float minCrewW, float maxCrewW)
    {
        // DefaultIfEmpty(0) makes an empty list give 0 instead of making Max throw; a null entry
        // counts as length 0.
        var nameMax = names.Select(n => (n ?? "").Length).DefaultIfEmpty(0).Max();
        var posMax = positions.Select(p => (p ?? "").Length).DefaultIfEmpty(0).Max();
        // For example, a longest name of 8 characters and a longest position of 12 give max(88,
        // 108) × 0.64 + 10 = 79.12, which lies inside 64–132; a 20-character name gives 150.8 and
        // is clamped to 132.
        var need = Math.Max(nameMax * 11f, posMax * 9f) * 0.64f + 10f;
        return Math.Clamp(need, minCrewW, maxCrewW);
    }

    // Crew-out line height: band only exists when someone is actually off watch.
    private float CrewOutBand => string.IsNullOrEmpty(notOnWatch) ? 0 : CrewOutH;
    private float RolesNoteBand => string.IsNullOrEmpty(rolesNote) ? 0 : NoteH;
    private float PosRowH => showRoles ? HeaderPosH : 0;

    /// <summary>
    /// For example, non-compact with 4 names and a crew width of 80 gives 24 + 56 + 105 + 320 + 36
    /// = 541.
    /// </summary>
    public float Width => Pad * 2 + ColTime + ColEvent + crewColW * names.Count + ColCount;
    /// <summary>
    /// Each term matches one y increment in Draw; changing one without the other leaves a gap or
    /// clips the last rows.
    /// </summary>
    public float Height => Pad * 2 + TitleH + LegendH + CrewOutBand + RolesNoteBand + HeaderNameH + PosRowH + RowH * rows.Count;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // --- background
        canvas.FillColor = PageBg;
        // Fills the whole chart size rather than dirtyRect.
        canvas.FillRectangle(0, 0, Width, Height);

        float x = Pad, y = Pad;

        // --- title
        canvas.FontColor = TitleColor;
        canvas.Font = Font.DefaultBold;
        canvas.FontSize = 16;
        canvas.DrawString(title, x, y, Width - Pad * 2, TitleH,
            HorizontalAlignment.Left, VerticalAlignment.Center);
        y += TitleH;

        // --- legend
        canvas.FontColor = SubText;
        canvas.Font = Font.Default;
        canvas.FontSize = 10;
        canvas.DrawString(legend, x, y, Width - Pad * 2, LegendH,
            HorizontalAlignment.Left, VerticalAlignment.Center);
        y += LegendH;

        // --- crew off-watch line (dedicated band, below legend, above table)
        // Only when someone is actually off watch.
        if (CrewOutBand > 0)
        {
            canvas.FontColor = TextColor;
            canvas.Font = Font.DefaultBold;
            canvas.FontSize = 13;
            canvas.DrawString(notOnWatch, x, y, Width - Pad * 2, CrewOutH,
                HorizontalAlignment.Left, VerticalAlignment.Center);
            y += CrewOutH;
        }

        // --- roles note (below the off-watch line, above the table)
        if (RolesNoteBand > 0)
        {
            canvas.FontColor = SubText;
            canvas.Font = Font.Default;
            canvas.FontSize = 10;
            canvas.DrawString(rolesNote, x, y, Width - Pad * 2, NoteH,
                HorizontalAlignment.Left, VerticalAlignment.Center);
            y += NoteH;
        }

        // Column x positions run left to right: time, event (zero width when compact), crew
        // columns, count.
        float colTimeX = x;
        float colEventX = colTimeX + ColTime;
        float colCrewX0 = colEventX + ColEvent;
        float colCountX = colCrewX0 + crewColW * names.Count;

        // Header band: crew name row + optional position sub-row
        float headerH = HeaderNameH + PosRowH;
        // Time, Event and "#" cells span the full header height, while crew name cells cover only
        // the name row.
        HeaderCell(canvas, "Time", colTimeX, y, ColTime, headerH, bold: true);
        if (ColEvent > 0) HeaderCell(canvas, "Event", colEventX, y, ColEvent, headerH, bold: true);
        for (int c = 0; c < names.Count; c++)
        {
            float cx = colCrewX0 + crewColW * c;
            HeaderCell(canvas, names[c], cx, y, crewColW, HeaderNameH, bold: true, sub: false, fit: true);
            if (showRoles)
                HeaderCell(canvas, positions[c], cx, y + HeaderNameH, crewColW, HeaderPosH, bold: false, sub: true, fit: true);
        }
        HeaderCell(canvas, "#", colCountX, y, ColCount, headerH, bold: true);
        y += headerH;

        foreach (var r in rows)
        {
            // The same night or day background is used for the event and count cells of this row.
            var timeBg = r.IsNight ? NightCellBg : CellBg;
            TextCell(canvas, r.TimeLabel, colTimeX, y, ColTime, RowH, timeBg, bold: true, center: true);
            if (ColEvent > 0)
                TextCell(canvas, r.Event, colEventX, y, ColEvent, RowH, timeBg, bold: false, center: false);

            // The loop bound is the row's own CrewOnWatch length, not names.Count. A shorter
            // CrewStandby counts as not standby for the missing indexes, and standby wins over
            // on/off.
            for (int c = 0; c < r.CrewOnWatch.Count; c++)
            {
                bool on = r.CrewOnWatch[c];
                bool standby = c < r.CrewStandby.Count && r.CrewStandby[c];
                Color fill;
                if (r.IsNight)
                    fill = standby ? NightStandbyFill : (on ? NightOnFill : NightOffFill);
                else
                    fill = standby ? StandbyFill : (on ? OnFill : OffFill);
                ColorCell(canvas, colCrewX0 + crewColW * c, y, crewColW, RowH, fill);
            }

            // On-watch count for the row.
            TextCell(canvas, r.OnWatchCount.ToString(), colCountX, y, ColCount, RowH, timeBg, bold: true, center: true);
            y += RowH;
        }
    }

    // ------------------------------------------------------------------ cell helpers

    /// <summary>Header cell; with <paramref name="fit"/> the font shrinks until the label fits
    /// the cell width.</summary>
    private static void HeaderCell(ICanvas canvas, string text, float x, float y, float w, float h,
        bool bold, bool sub = false, bool fit = false)
    {
        canvas.FillColor = HeaderBg;
        canvas.FillRectangle(x, y, w, h);
        StrokeCell(canvas, x, y, w, h);
        canvas.FontColor = sub ? SubText : TextColor;
        var f = bold ? Font.DefaultBold : Font.Default;
        canvas.Font = f;
        float baseSize = sub ? 9 : 11;
        // The measured width w − 6 matches the 3-pixel inset on each side of the drawn text.
        canvas.FontSize = fit ? FitFontSize(canvas, text ?? "", f, baseSize, w - 6) : baseSize;
        canvas.DrawString(text ?? "", x + 3, y, w - 6, h,
            HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    private static float FitFontSize(ICanvas canvas, string text, IFont font, float baseSize, float maxWidth)
    {
        // With no text or no room, the base size is returned without measuring.
        if (string.IsNullOrEmpty(text) || maxWidth <= 0) return baseSize;
        float size = baseSize;
        // Steps down by 0.5 until the measured width fits. For a base of 11, sizes 11 through 7.0
        // are tried; if 7.0 still fails, 6.5 is returned without a check, so 6.5 is the floor even
        // when the text overflows.
        while (size > 6.5f)
        {
            if (canvas.GetStringSize(text, font, size).Width <= maxWidth) break;
            size -= 0.5f;
        }
        return size;
    }

    private static void TextCell(ICanvas canvas, string text, float x, float y, float w, float h,
        Color bg, bool bold, bool center)
    {
        canvas.FillColor = bg;
        canvas.FillRectangle(x, y, w, h);
        StrokeCell(canvas, x, y, w, h);
        canvas.FontColor = TextColor;
        canvas.Font = bold ? Font.DefaultBold : Font.Default;
        canvas.FontSize = 10;
        // The text is inset 4 pixels on each side of the cell.
        canvas.DrawString(text ?? "", x + 4, y, w - 8, h,
            center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            VerticalAlignment.Center);
    }

    /// <summary>
    /// Used for crew state cells, which have fill and border but no text.
    /// </summary>
    static void ColorCell(ICanvas canvas, float x, float y, float w, float h, Color fill)
    {
        canvas.FillColor = fill;
        canvas.FillRectangle(x, y, w, h);
        StrokeCell(canvas, x, y, w, h);
    }

    static void StrokeCell(ICanvas canvas, float x, float y, float w, float h)
    {
        // Called after the fill in every helper, so the grid border is drawn on top of the cell
        // colour.
        canvas.StrokeColor = GridLine;
        canvas.StrokeSize = 1;
        canvas.DrawRectangle(x, y, w, h);
    }

    // ------------------------------------------------------------------ palette
    static readonly Color PageBg = Color.FromArgb("#0B2A43");
    static readonly Color HeaderBg = Color.FromArgb("#163A57");
    static readonly Color CellBg = Color.FromArgb("#0F2C46");
    static readonly Color NightCellBg = Color.FromArgb("#0E2840");
    static readonly Color OnFill = Color.FromArgb("#5ACB8D");
    static readonly Color OffFill = Color.FromArgb("#E07A7A");
    static readonly Color StandbyFill = Color.FromArgb("#E8A33D");
    // Night variants — darker shades for night rows
    static readonly Color NightOnFill = Color.FromArgb("#46A06E");
    static readonly Color NightOffFill = Color.FromArgb("#B0605F");
    static readonly Color NightStandbyFill = Color.FromArgb("#B9832F");
    static readonly Color GridLine = Color.FromArgb("#1F4B6B");
    static readonly Color TextColor = Color.FromArgb("#EAF2F7");
    static readonly Color SubText = Color.FromArgb("#93AEC2");
    static readonly Color TitleColor = Color.FromArgb("#17BEB0");
}
