/*
 * Draws a one-line gauge: a label at each end, a track between them, a dot placed along the track
 * by Position, and a short arrowed marker pointing right when Building and left otherwise. Colours
 * are looked up by resource key on every draw, with fixed fallbacks.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;

namespace SyneVan;

public class TidalRangeDrawable : IDrawable
{
    public double Position { get; set; } = 0.5;
    public bool Building { get; set; } = true;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        Color muted = Resolve("BrandMuted", Color.FromArgb("#8FA3B3"));
        Color stroke = Resolve("BrandStroke", Color.FromArgb("#1F4B6B"));
        Color aqua = Resolve("BrandAqua", Color.FromArgb("#4FC3D9"));

        float fontSize = Math.Min(dirtyRect.Height * 0.72f, 11f);
        canvas.FontSize = fontSize;
        float leftWidth = fontSize * 3.9f;
        float rightWidth = fontSize * 4.9f;
        string leftText = "Neaps";
        string rightText = "Springs";

        // Example: a rect 100 wide and 14 high gives font 10.08 and labels about 39 and 49 wide,
        // which leaves 11 for the track, under 48, so both labels shrink to single letters about
        // 16 wide.
        if (dirtyRect.Width - leftWidth - rightWidth < 48)
        {
            leftWidth = fontSize * 1.6f;
            rightWidth = fontSize * 1.6f;
            leftText = "N";
            rightText = "S";
        }

        float trackLeft = dirtyRect.Left + leftWidth;
        float trackRight = dirtyRect.Right - rightWidth;
        float centerY = dirtyRect.Center.Y;

        canvas.FontColor = muted;
        canvas.DrawString(
            leftText,
            dirtyRect.Left,
            dirtyRect.Top,
            leftWidth - 2,
            dirtyRect.Height,
            HorizontalAlignment.Left,
            VerticalAlignment.Center);
        canvas.DrawString(
            rightText,
            trackRight + 2,
            dirtyRect.Top,
            rightWidth - 2,
            dirtyRect.Height,
            HorizontalAlignment.Right,
            VerticalAlignment.Center);

        // The labels are drawn before this check so they still show when the track has no room.
        if (trackRight <= trackLeft)
            return;

        canvas.StrokeColor = stroke;
        canvas.StrokeSize = 2;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.DrawLine(trackLeft, centerY, trackRight, centerY);

        // Example: Position 0.25 on a track from 16 to 84 puts the dot at 33, and the marker runs
        // to 42 when building or to 24 when not; near the track ends the marker is cut short.
        float position = (float)Math.Clamp(Position, 0, 1);
        float x = trackLeft + position * (trackRight - trackLeft);
        float direction = Building ? 1 : -1;
        float markerEnd = Math.Clamp(x + direction * 9, trackLeft, trackRight);

        // Trend marker ahead of the dot shows the direction of travel
        canvas.StrokeColor = aqua;
        canvas.StrokeSize = 2;
        canvas.DrawLine(x, centerY, markerEnd, centerY);
        // The two short strokes run back from the marker's end and form a chevron that points the
        // way the marker runs.
        canvas.DrawLine(
            markerEnd, centerY,
            markerEnd - direction * 3, centerY - 3);
        canvas.DrawLine(
            markerEnd, centerY,
            markerEnd - direction * 3, centerY + 3);

        canvas.FillColor = aqua;
        canvas.FillCircle(x, centerY, 3.5f);
    }

    /// <summary>
    /// Gives the resource under this key when an application is running and the value is a Color;
    /// otherwise gives the fallback.
    /// </summary>
    private static Color Resolve(string key, Color fallback)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var v) == true
            && v is Color c)
            return c;
        return fallback;
    }
}
