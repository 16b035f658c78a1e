using Microsoft.Maui.Graphics;

namespace SyneVan;

/// <summary>
/// A progress ring: a full-circle brand track with an arc sweeping
/// clockwise from 12 o'clock proportional to the fraction, and a round
/// cap at its leading end.
/// </summary>
public class RingProgressDrawable : IDrawable
{
    /// <summary>Fraction elapsed, 0..1. Null draws only the track.</summary>
    public double? Fraction { get; set; }

    /// <summary>Brand resource key for the progress colour.</summary>
    public string ColorKey { get; set; } = "BrandAqua";

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        var size = Math.Min(dirtyRect.Width, dirtyRect.Height);
        if (size <= 0) return;

        var cx = dirtyRect.Center.X;
        var cy = dirtyRect.Center.Y;
        // Stroke scales with the ring at 12% of the smaller side but never drops below 2, so a
        // 100-unit box gives a 12-unit stroke.
        var stroke = Math.Max(2f, size * 0.12f);
        // The stroke is centred on the path, so half of it is subtracted to keep the ring inside
        // the box; for a 100-unit box that gives a radius of 44.
        var radius = (size / 2f) - (stroke / 2f);
        if (radius <= 0) return;

        var track = Resolve("BrandStroke", Color.FromArgb("#1F4B6B"));
        var progress = Resolve(ColorKey, Color.FromArgb("#17BEB0"));

        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeSize = stroke;

        canvas.StrokeColor = track;
        canvas.DrawCircle(cx, cy, radius);  // centre, radius

        // A null or negative fraction draws only the track, and anything above 1 is clamped to a
        // full circle.
        var fraction = Fraction is { } f ? Math.Clamp(f, 0d, 1d) : 0d;
        if (fraction <= 0) return;

        // Clockwise from 12 o'clock.
        var path = new PathF();
        const int segments = 72;
        // About one chord per five degrees of arc, with at least two, so a 0.25 fraction gives 18
        // chords.
        var steps = Math.Max(2, (int)Math.Ceiling(fraction * segments));
        for (var i = 0; i <= steps; i++)
        {
            var t = fraction * i / steps;
            var angle = -Math.PI / 2 + (t * 2 * Math.PI);
            var pt = new PointF(
                cx + (float)(radius * Math.Cos(angle)),
                cy + (float)(radius * Math.Sin(angle)));
            if (i == 0) path.MoveTo(pt); else path.LineTo(pt);
        }

        canvas.StrokeColor = progress;
        canvas.DrawPath(path);

        // Round cap at the leading end of the progress arc.
        var endAngle = -Math.PI / 2 + (fraction * 2 * Math.PI);
        var endPoint = new PointF(
            cx + (float)(radius * Math.Cos(endAngle)),
            cy + (float)(radius * Math.Sin(endAngle)));
        canvas.FillColor = progress;
        // The dot is slightly wider than the stroke, so it covers the flat end of the last chord.
        canvas.FillCircle(endPoint.X, endPoint.Y, stroke * 0.6f);
    }

    /// <summary>
    /// A missing application or resource key, or a key that holds something other than a Color,
    /// falls back to the built-in colour.
    /// </summary>
    private static Color Resolve(string key, Color fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color c
            ? c : fallback;
}
