/*
 * Plots tide extremes as a continuous curve, with night shading, six-hourly ticks, labelled
 * extremes, a selected-time marker and a current-time marker. Time maps linearly to x between the
 * first and last extreme, and water level maps to y between the lowest and highest values shown.
 * Values are real heights when every extreme has one, and otherwise 1 for highs and 0 for lows;
 * between extremes the curve uses observed heights where they exist, and a half-cosine elsewhere.
 * TimeAtX and ReadAt use Draw's padding, segment search and observed heights, so a touched point
 * reads back what is drawn.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;

namespace SyneVan;

public class TideCurveDrawable : IDrawable
{
    private const float PadX = 8f;
    public const int MaxExtremes = 8;
    public static readonly TimeSpan Reach = TimeSpan.FromHours(30);

    public IReadOnlyList<TideEntry> Tides { get; set; }
        = Array.Empty<TideEntry>();

    // Formats a height for the extreme labels; without it only times are shown.
    public Func<double, string> HeightText { get; set; }

    public IReadOnlyList<(DateTime Start, DateTime End)> Night { get; set; }
        = Array.Empty<(DateTime, DateTime)>();

    // Selected time; shown with a line and a dot on the curve.
    public DateTime? Cursor { get; set; }
    public DateTime Now { get; set; } = DateTime.Now;

    // Observed heights to draw instead of the cosine. Used only when every
    // extreme carries a height.
    public TideHeightSeries Heights { get; set; }

    /// <summary>
    /// The series is used only when it reports itself usable and every extreme has a height, so
    /// observed values always share the real-height scale of the extremes.
    /// </summary>
    private bool UsesHeights =>
        Heights != null && Heights.IsUsable
        && Tides.All(t => t.HeightM.HasValue);

    /// <summary>
    /// This is null with fewer than two extremes; otherwise it takes the first and last entries,
    /// which treats the list as already in time order.
    /// </summary>
    public (DateTime Start, DateTime End)? Span
    {
        get
        {
            if (Tides.Count < 2)
                return null;
            return (Tides[0].Time, Tides[^1].Time);
        }
    }

    /// <summary>
    /// Maps an x, measured from the left of an area this wide, back to a time, using the same PadX
    /// margins as Draw and clamping to the span. Example: width 216 and x 108 give (108 − 8) / 200
    /// = 0.5, the middle of the span.
    /// </summary>
    public DateTime? TimeAtX(float x, float width)
    {
        if (Span is not var (t0, t1) || width <= 2 * PadX)
            return null;
        float fraction = Math.Clamp(
            (x - PadX) / (width - 2 * PadX), 0, 1);
        return t0 + TimeSpan.FromSeconds(
            (t1 - t0).TotalSeconds * fraction);
    }

    // Tide height and direction at a time, matching what the canvas draws.
    public (double Progress, bool Building, double? HeightM)? ReadAt(
        DateTime t)
    {
        if (Span is not var (t0, t1) || t < t0 || t > t1)
            return null;

        // Finds the pair of extremes around t, stopping at the last pair so b always exists.
        // Example: with extremes at 0h, 6h and 12h, both t = 6h and t = 12h give i = 1.
        int i = 0;
        while (i + 2 < Tides.Count && Tides[i + 1].Time <= t)
            i++;

        var a = Tides[i];
        var b = Tides[i + 1];
        if (TideInfo.ProgressNow(a, b, t) is not double progress)
            return null;

        double? height;
        if (UsesHeights && Heights.HeightAt(t) is double observed)
            height = observed;
        else
            height = TideInfo.HeightNowM(a, b, t);

        // Building is true while the water is heading towards a high.
        return (progress, b.Kind == TideKind.High, height);
    }

    // From the last past extreme up to the first one beyond the reach,
    // at most MaxExtremes of them.
    public static List<TideEntry> Window(
        IEnumerable<TideEntry> tides, DateTime now)
    {
        // Starts at the last past extreme when there is one. The first future extreme is always
        // kept, even beyond Reach, and any later extreme past now plus Reach ends the list before
        // it is added. Example: at 12:00 with Reach at 30 hours, an extreme at 17:30 the next day
        // is kept and one at 18:30 is not.
        var all = TideWindow.FutureWithLastPast(tides, now);
        int first = all.FindIndex(t => t.Time > now);
        if (first < 0)
            return new List<TideEntry>();

        int start = Math.Max(0, first - 1);
        var window = new List<TideEntry>();
        for (int i = start; i < all.Count && window.Count < MaxExtremes; i++)
        {
            if (i > first && all[i].Time > now + Reach)
                break;
            window.Add(all[i]);
        }

        // One extreme cannot form a curve, so a list with fewer than two gives an empty result.
        return window.Count < 2 ? new List<TideEntry>() : window;
    }

    public void Draw(ICanvas canvas, RectF rect)
    {
        if (Tides.Count < 2 || rect.Width < 80 || rect.Height < 60)
        {
            return;
        }

        var aqua = Resolve("BrandAqua", Color.FromArgb("#5AD1E3"));
        var amber = Resolve("BrandAmber", Color.FromArgb("#F6B53C"));
        var muted = Resolve("BrandMuted", Color.FromArgb("#8FA3B3"));
        var offWhite = Resolve("BrandOffWhite", Colors.White);
        var stroke = Resolve("BrandStroke", Color.FromArgb("#1F4B6B"));

        float left = rect.Left + PadX;
        float right = rect.Right - PadX;
        // The layout keeps 16 at the bottom for tick labels and 18 clear above and below the plot
        // for the extreme labels.
        float labelBand = 16f;
        float baseline = rect.Bottom - labelBand;
        float top = rect.Top + 18;
        float bottom = baseline - 18;
        if (right <= left || bottom <= top)
        {
            return;
        }

        var t0 = Tides[0].Time;
        var t1 = Tides[^1].Time;
        double span = (t1 - t0).TotalSeconds;
        if (span <= 0)
            return;

        // Real heights only when every extreme has one; mixing in nominal 1/0
        // values beside real water levels would be misleading.
        bool toScale = Tides.All(t => t.HeightM.HasValue);
        Func<TideEntry, double> valueOf =
            t => toScale ? t.HeightM!.Value : (t.Kind == TideKind.High ? 1.0 : 0.0);

        var series = UsesHeights ? Heights : null;
        double vMin = Tides.Min(valueOf);
        double vMax = Tides.Max(valueOf);
        // Widen the scale to take in the observed heights.
        if (series?.RangeBetween(t0, t1) is (double sMin, double sMax))
        {
            vMin = Math.Min(vMin, sMin);
            vMax = Math.Max(vMax, sMax);
        }
        // A flat range, under 0.05, is widened by 0.5 each way so yOf never divides by zero.
        // Example: with heights from 1.2 to 4.8, a value of 3.0 lands halfway between bottom and
        // top.
        if (vMax - vMin < 0.05)
        {
            vMin -= 0.5;
            vMax += 0.5;
        }

        float xOf(DateTime t) =>
            left + (float)((t - t0).TotalSeconds / span) * (right - left);
        float yOf(double v) =>
            bottom - (float)((v - vMin) / (vMax - vMin)) * (bottom - top);

        // Night bands behind everything.
        canvas.FillColor = Colors.Black.WithAlpha(0.28f);
        // Each night is clipped to the span, and nights wholly outside it are skipped; bands run
        // from 6 above the plot top down to the baseline.
        foreach (var (s, e) in Night)
        {
            DateTime a = s < t0 ? t0 : s;
            DateTime b = e > t1 ? t1 : e;
            if (b <= a)
            {
                continue;
            }
            canvas.FillRectangle(xOf(a), top - 6, xOf(b) - xOf(a), baseline - (top - 6));
        }

        // Sampled curve between consecutive extremes.
        var curve = new PathF();
        var fill = new PathF();
        // Each segment adds 28 steps. Segments after the first start at step 1 because their step
        // 0 is the previous segment's last point. The fill path starts on the baseline, so when it
        // is closed it shades the area under the curve.
        for (int i = 0; i + 1 < Tides.Count; i++)
        {
            var a = Tides[i];
            var b = Tides[i + 1];
            int samples = 28;
            for (int s = (i == 0 ? 0 : 1); s <= samples; s++)
            {
                double f = (double)s / samples;
                DateTime at = a.Time + TimeSpan.FromSeconds(
                    (b.Time - a.Time).TotalSeconds * f);
                double v = YAt(at, i);
                float x = xOf(at);
                float y = yOf(v);
                if (i == 0 && s == 0)
                {
                    curve.MoveTo(x, y);
                    fill.MoveTo(x, baseline);
                    fill.LineTo(x, y);
                }
                else
                {
                    curve.LineTo(x, y);
                    fill.LineTo(x, y);
                }
            }
        }

        // Observed height where there is one, else a half-cosine between the two extremes.
        double YAt(DateTime at, int seg)
        {
            // series stays null unless UsesHeights holds, so observed values only ever sit beside
            // real heights.
            if (series?.HeightAt(at) is double observed)
                return observed;
            var p0 = Tides[seg];
            var p1 = Tides[seg + 1];
            // Example: halfway through a segment from 0 to 1 gives (1 − cos(π/2)) / 2 = 0.5, and
            // the slope is flat at both extremes; Math.Max(1, …) keeps a zero-length segment from
            // dividing by zero.
            double ft = Math.Clamp(
                (at - p0.Time).TotalSeconds
                / Math.Max(1, (p1.Time - p0.Time).TotalSeconds), 0, 1);
            return valueOf(p0)
                + (valueOf(p1) - valueOf(p0))
                * (1 - Math.Cos(Math.PI * ft)) / 2;
        }

        // The last sample lands at t1, which xOf puts at right, so this drops straight down to
        // close the shaded area.
        fill.LineTo(right, baseline);
        fill.Close();

        canvas.FillColor = aqua.WithAlpha(0.18f);
        canvas.FillPath(fill);

        canvas.StrokeColor = aqua;
        canvas.StrokeSize = 2.5f;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeLineJoin = LineJoin.Round;
        canvas.DrawPath(curve);

        // Six-hourly ticks along the base, with the day name at midnight.
        canvas.FontSize = 9;
        canvas.FontColor = muted;
        canvas.StrokeColor = stroke;
        canvas.StrokeSize = 1;
        canvas.DrawLine(left, baseline, right, baseline);

        var midnight = new DateTime(t0.Year, t0.Month, t0.Day, 0, 0, 0, t0.Kind);
        // Starts at the six-hour boundary at or before t0 and skips it when it falls earlier.
        // Example: a t0 of 09:40 starts at 06:00, which is skipped, so the first tick is 12:00;
        // midnight ticks show the short day name.
        for (var d = midnight.AddHours(6 * (t0.Hour / 6)); d <= t1; d = d.AddHours(6))
        {
            if (d < t0)
                continue;
            float x = xOf(d);
            canvas.DrawLine(x, baseline, x, baseline + 3);
            canvas.DrawString(
                d.Hour == 0 ? d.ToString("ddd") : d.Hour.ToString("00"),
                x - 16, baseline + 2, 32, 14,
                HorizontalAlignment.Center, VerticalAlignment.Top);
        }

        // Extremes: a label above highs, below lows.
        canvas.FontSize = 10;
        foreach (var ext in Tides)
        {
            bool isHigh = ext.Kind == TideKind.High;
            float x = xOf(ext.Time);
            float y = yOf(valueOf(ext));
            string time = TimeFormat.Short(ext.Time);
            string label = toScale && HeightText != null && ext.HeightM is double h
                ? $"{time} {HeightText(h)}" : time;

            canvas.FontColor = isHigh ? aqua : amber;

            // Anchor the label on its full width so it cannot run off the canvas.
            const float labelWidth = 84;
            // Example: on a rect from 0 to 300, a dot at x 10 puts its label at 0, and a dot at x
            // 290 puts it at 216.
            float labelX = Math.Max(rect.Left, Math.Min(x - labelWidth / 2, rect.Right - labelWidth));

            if (isHigh)
                canvas.DrawString(label,
                    labelX, y - 16 - 2, labelWidth, 16,
                    HorizontalAlignment.Center, VerticalAlignment.Bottom);
            else
                canvas.DrawString(label,
                    labelX, y + 2, labelWidth, 16,
                    HorizontalAlignment.Center, VerticalAlignment.Top);

            canvas.FillColor = isHigh ? aqua : amber;
            canvas.FillCircle(x, y, 3);
        }

        // Cursor: a line and a ringed dot on the curve.
        if (Cursor is DateTime c && c >= t0 && c <= t1)
        {
            float x = xOf(c);
            // SegmentOf picks the segment the curve was drawn from, so the dot sits on the line.
            float y = yOf(YAt(c, SegmentOf(c)));

            canvas.StrokeColor = amber;
            canvas.StrokeSize = 1.5f;
            canvas.DrawLine(x, top - 6, x, bottom);

            canvas.FillColor = amber;
            canvas.FillCircle(x, y, 6);
            canvas.StrokeColor = offWhite;
            canvas.StrokeSize = 2;
            canvas.DrawCircle(x, y, 6);
        }

        // The current time: a dashed line and a ringed dot on the curve.
        if (Now >= t0 && Now <= t1)
        {
            float x = xOf(Now);
            float y = yOf(YAt(Now, SegmentOf(Now)));

            canvas.StrokeColor = offWhite.WithAlpha(0.7f);
            canvas.StrokeSize = 1.2f;
            // The dash pattern is cleared after the line so later strokes on this canvas are
            // solid.
            canvas.StrokeDashPattern = new float[] { 3, 3 };
            canvas.DrawLine(x, y, x, baseline);
            canvas.StrokeDashPattern = null;

            canvas.FillColor = offWhite;
            canvas.FillCircle(x, y, 5);
            canvas.StrokeColor = aqua;
            canvas.StrokeSize = 2;
            canvas.DrawCircle(x, y, 5);
        }

        // Which pair of points the curve between them was drawn from.
        int SegmentOf(DateTime at)
        {
            // Uses the same search as ReadAt: it moves forward while the next extreme is at or
            // before the time, but never past the last pair.
            int i = 0;
            while (i + 2 < Tides.Count && Tides[i + 1].Time <= at)
                i++;
            return i;
        }
    }

    /// <summary>
    /// Gives the keyed resource when it is a Color, and the fallback otherwise.
    /// </summary>
    private static Color Resolve(string key, Color fallback)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var v) == true
            && v is Color c)
            return c;
        return fallback;
    }
}
