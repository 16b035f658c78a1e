namespace SyneVan;

/// <summary>
/// The lunar phase icon: a disc with its lit portion.
/// Illumination is the share of the disc lit (0 new, 1 full); <see cref="Waxing"/>
/// says which side it swells from, mirrored for the southern hemisphere.
/// </summary>
public class MoonPhaseDrawable : IDrawable
{
    /// <summary>Share of the disc lit, 0 new to 1 full.</summary>
    public double Illumination { get; set; } = 0.5;

    public bool Waxing { get; set; } = true;

    /// <summary>The southern hemisphere sees the phases mirrored, so the lit
    /// side swaps.</summary>
    public bool SouthernHemisphere { get; set; }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // The disc fits the smaller side, with a 6% inset at each edge. A side of 100 gives a
        // radius of 44.
        float size = MathF.Min(dirtyRect.Width, dirtyRect.Height);
        float inset = size * 0.06f;
        float radius = (size - 2 * inset) / 2;
        if (radius <= 0) return;
        float cx = dirtyRect.Center.X;
        float cy = dirtyRect.Center.Y;
        var lit = Color.FromArgb("#F4D06A");
        var unlit = Color.FromArgb("#24374A");
        var stroke = Resolve("BrandStroke", Color.FromArgb("#1F4B6B"));
        double f = Math.Clamp(Illumination, 0, 1);

        canvas.FillColor = unlit;
        canvas.FillCircle(cx, cy, radius);
        // The clip is saved and later restored, so the outline stroke drawn afterwards is not
        // clipped.
        canvas.SaveState();
        var disc = new PathF();
        disc.AppendCircle(cx, cy, radius);
        canvas.ClipPath(disc);
        // In the north a waxing moon is lit on the right, and the southern hemisphere flips that.
        bool litRight = Waxing ^ SouthernHemisphere;
        canvas.FillColor = lit;
        var half = litRight
            ? new RectF(cx, cy - radius, radius, 2 * radius)
            : new RectF(cx - radius, cy - radius, radius, 2 * radius);
        canvas.FillRectangle(half);
        // The day/night boundary: an ellipse whose width swings with how far
        // the phase is from a quarter — a sliver at the quarters, the full
        // disc at new and full moon — unlit or lit as the illumination says.
        float t = (float)Math.Abs(radius * (1 - 2 * f));
        var terminator = new RectF(cx - t, cy - radius, 2 * t, 2 * radius);
        // Below half lit, the unlit ellipse eats into the lit half to leave a crescent. Above half
        // lit, a lit ellipse spreads over the dark half to make a gibbous moon.
        canvas.FillColor = f < 0.5 ? unlit : lit;
        canvas.FillEllipse(terminator);
        canvas.RestoreState();
        canvas.StrokeColor = stroke;
        canvas.StrokeSize = 1;
        canvas.DrawCircle(cx, cy, radius);
    }

    private static Color Resolve(string key, Color fallback)
    {
        // The theme colour is used only when the resource exists and is a Color; otherwise the
        // fallback is used.
        return Application.Current?.Resources.TryGetValue(key, out var value) == true
            && value is Color color ? color : fallback;
    }
}
