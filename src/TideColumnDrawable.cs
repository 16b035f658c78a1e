/*
 * Draws a vertical column filled from the bottom by Fraction, in one accent when Flooding and
 * another when not, with a white triangle at the water line that points up when flooding and down
 * otherwise. Everything is inset 1.5 from the rect, tiny rects draw nothing, and short ones skip
 * the arrow.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;

namespace SyneVan;

public class TideColumnDrawable : IDrawable
{
    public double Fraction { get; set; } = 0.5;
    public bool Flooding { get; set; } = true;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        Color stroke = Resolve("BrandStroke", Color.FromArgb("#1F4B6B"));
        Color accent = Flooding
            ? Resolve("BrandBlue", Color.FromArgb("#508ED9"))
            : Resolve("BrandCoral", Color.FromArgb("#FF6B6B"));

        float w = dirtyRect.Width - 3;
        float h = dirtyRect.Height - 3;
        if (w <= 2 || h <= 2)
            return;

        float x = dirtyRect.Left + 1.5f;
        float y = dirtyRect.Top + 1.5f;
        float cornerRadius = Math.Min(w / 2, 5);

        canvas.FillColor = stroke;
        canvas.FillRoundedRectangle(x, y, w, h, cornerRadius);

        // Example: a column 97 high at Fraction 0.3 fills 29.1 from the bottom; fills of 0.5 or
        // less are not drawn.
        float fillHeight = Math.Max((float)Math.Clamp(Fraction, 0, 1) * h, 0);
        if (fillHeight > 0.5f)
        {
            canvas.FillColor = accent;
            // The corner radius is capped at half the fill height so the corners of a thin fill
            // cannot overlap.
            canvas.FillRoundedRectangle(
                x, y + h - fillHeight, w, fillHeight,
                Math.Min(cornerRadius, fillHeight / 2));
        }

        // Direction arrow: up when flooding, down when ebbing
        if (h < 12)
            return;

        // The arrow follows the water line but stays 5 inside the column ends, so a full or empty
        // column still shows it whole.
        float waterline = Math.Clamp(y + h - fillHeight, y + 5, y + h - 5);
        float cx = x + w / 2;
        float dir = Flooding ? -1 : 1;
        float tip = waterline + dir * 3;
        float shaft = waterline - dir * 2;

        var arrow = new PathF();
        arrow.MoveTo(cx, tip);
        arrow.LineTo(cx - 3.5f, shaft);
        arrow.LineTo(cx + 3.5f, shaft);
        arrow.Close();

        canvas.FillColor = Colors.White;
        canvas.FillPath(arrow);
    }

    private static Color Resolve(string key, Color fallback)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var v) == true
            && v is Color c)
            return c;
        return fallback;
    }
}
