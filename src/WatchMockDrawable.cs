/*
 * Draws a mock smartwatch face onto a MAUI canvas, laid out in a 340-unit design grid and scaled
 * evenly into the largest centred square that fits the dirty rectangle. Draw builds the scale
 * helpers and paints the shadow, strap bands and bezel rings. It then clips to the dial and passes
 * the x, y and s mapping functions to one of two static content painters, chosen by Asleep. Those
 * painters place fixed strings through Text and add the same bell glyph. Canvas state is saved
 * around the whole draw and around each rotated band, so transforms and the clip end when Draw
 * ends.
 */
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// Dark circular face (the reference render).
///   On watch : day headline, boat, countdown, next boat, crew, dashboard lifted, bell.
///   Asleep   : dark face - headline OFF + time asleep (teal), bell, "keep SyneVan on top" tip.
public sealed class WatchMockDrawable : IDrawable
{
    static readonly Microsoft.Maui.Graphics.Color Metal = Microsoft.Maui.Graphics.Color.FromArgb("#9BA7B2");
    static readonly Microsoft.Maui.Graphics.Color MetalDark = Microsoft.Maui.Graphics.Color.FromArgb("#2B343D");
    static readonly Microsoft.Maui.Graphics.Color Strap = Microsoft.Maui.Graphics.Color.FromArgb("#7C8792");
    static readonly Microsoft.Maui.Graphics.Color Teal = Microsoft.Maui.Graphics.Color.FromArgb("#2EC4B6");
    public bool Asleep { get; set; }
    /// <summary>
    /// All coordinates below are in these grid units. CentreY sits four units above the square's
    /// middle.
    /// </summary>
    const float Grid = 340f, CentreX = 170f, CentreY = 166f;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        float size = Math.Min(dirtyRect.Width, dirtyRect.Height);
        // Stops before scaling when the area is collapsed to at most one pixel.
        if (size <= 1) return;
        float k = size / Grid;
        // Example: a 680×400 rect gives size 400, k about 1.18, left offset 140 and top offset 0,
        // so the face stays round and centred.
        float left = dirtyRect.Left + (dirtyRect.Width - size) / 2f, top = dirtyRect.Top + (dirtyRect.Height - size) / 2f;
        // X and Y map grid positions to canvas positions, while S only scales lengths such as
        // radii, so it adds no offset.
        float X(float v) => left + v * k;
        float Y(float v) => top + v * k;
        float S(float v) => v * k;

        canvas.SaveState();
        try
        {
            canvas.FillColor = Microsoft.Maui.Graphics.Color.FromArgb("#000000").WithAlpha(0.28f);
            // The shadow circle sits 12 units below the face centre.
            canvas.FillCircle(X(CentreX), Y(178), S(142));
            canvas.FillColor = Strap; canvas.StrokeColor = MetalDark; canvas.StrokeSize = Math.Max(1, S(1.5f));
            // Each angle in degrees rotates one band about the face centre. Bands run from 145 to
            // 158 units out, so the bezel drawn next covers their inner ends.
            foreach (float a in new[] { -30f, 30f, 150f, 180f, 210f })
            {
                canvas.SaveState();
                canvas.Translate(X(CentreX), Y(CentreY)); canvas.Rotate(a);
                var band = new RectF(S(145), S(-13), S(13), S(26));
                canvas.FillRoundedRectangle(band, S(4)); canvas.DrawRoundedRectangle(band, S(4));
                canvas.RestoreState();
            }
            // Rings are painted from radius 150 down to 126, and each smaller circle covers the
            // middle of the last.
            canvas.FillColor = Metal; canvas.FillCircle(X(CentreX), Y(CentreY), S(150));
            canvas.FillColor = MetalDark; canvas.FillCircle(X(CentreX), Y(CentreY), S(136));
            canvas.FillColor = Microsoft.Maui.Graphics.Colors.Black; canvas.FillCircle(X(CentreX), Y(CentreY), S(131));
            canvas.FillColor = Microsoft.Maui.Graphics.Color.FromArgb(Asleep ? "#03090F" : "#0B2A43");
            canvas.FillCircle(X(CentreX), Y(CentreY), S(126));
            var face = new PathF(); face.AppendCircle(X(CentreX), Y(CentreY), S(126));
            // The clip keeps content inside the 126-unit dial. The outer RestoreState in finally
            // removes it.
            canvas.ClipPath(face);

            if (Asleep) DrawAsleep(canvas, X, Y, S);
            else DrawOnWatch(canvas, X, Y, S);
        }
        finally { canvas.RestoreState(); }
    }

    static void DrawOnWatch(ICanvas canvas, Func<float, float> x, Func<float, float> y, Func<float, float> s)
    {
        var body = Microsoft.Maui.Graphics.Color.FromArgb("#F2F0EA");
        var coral = Microsoft.Maui.Graphics.Color.FromArgb("#F0E4A8");
        var grey = Microsoft.Maui.Graphics.Color.FromArgb("#7A8A99");

        Text(canvas, "14:20", CentreX, 72, 18, false, body, x, y, s);
        Text(canvas, "ON WATCH", CentreX, 98, 22, true, coral, x, y, s);
        Text(canvas, "until you're OFF", CentreX, 132, 13.5f, false, grey, x, y, s);
        Text(canvas, "1:39:52", CentreX, 188, 56, true, coral, x, y, s);
        Text(canvas, "sunset 19:42", CentreX, 207, 13.5f, false, grey, x, y, s);
        Text(canvas, "next 16:00", CentreX, 226, 17, false, grey, x, y, s);
        Text(canvas, "Kai, Priya, Tom", CentreX, 254, 20, false, body, x, y, s);
        Bell(canvas, x, y, s);
        canvas.FillColor = Teal; // lifted dashboard
        // The three bars share a bottom edge at 174 units (166+8, 162+12, 158+16).
        canvas.FillRectangle(x(51), y(CentreY), s(4), s(8));
        canvas.FillRectangle(x(57), y(162), s(4), s(12));
        canvas.FillRectangle(x(63), y(158), s(4), s(16));
    }

    static void DrawAsleep(ICanvas canvas, Func<float, float> x, Func<float, float> y, Func<float, float> s)
    {
        var dim = Microsoft.Maui.Graphics.Color.FromArgb("#3A4A59");    // clock
        var teal = Microsoft.Maui.Graphics.Color.FromArgb("#2E7A70");   // time asleep
        // Uses the same baselines as the on-watch layout for the first five lines.
        Text(canvas, "02:42", CentreX, 72, 18, false, dim, x, y, s);
        Text(canvas, "OFF - sleep", CentreX, 98, 22, true, teal, x, y, s);
        Text(canvas, "until you're ON", CentreX, 132, 13.5f, false, dim, x, y, s);
        Text(canvas, "2:18", CentreX, 188, 56, true, teal, x, y, s);
        Text(canvas, "for alarms, keep SyneVan on top", CentreX, 207, 13, false, teal, x, y, s);
        Bell(canvas, x, y, s);
    }

    /// <summary>
    /// All five rectangles are centred on x 78. The gap from 118.16 to 119.12 separates the clapper
    /// from the bell body.
    /// </summary>
    static void Bell(ICanvas canvas, Func<float, float> x, Func<float, float> y, Func<float, float> s)
    {
        canvas.FillColor = Teal;
        canvas.FillRectangle(x(75.6f), y(106), s(4.8f), s(2.24f));
        canvas.FillRectangle(x(73.52f), y(108.24f), s(8.96f), s(4.48f));
        canvas.FillRectangle(x(71.6f), y(112.72f), s(12.8f), s(3.52f));
        canvas.FillRectangle(x(70), y(116.24f), s(16), s(1.92f));
        canvas.FillRectangle(x(76.08f), y(119.12f), s(3.84f), s(2.56f));
    }

    static void Text(ICanvas canvas, string text, float centreX, float baseline, float fontSize, bool bold,
        Microsoft.Maui.Graphics.Color colour, Func<float, float> x, Func<float, float> y, Func<float, float> s)
    {
        canvas.Font = bold ? Microsoft.Maui.Graphics.Font.DefaultBold : Microsoft.Maui.Graphics.Font.Default;
        // A floor of 5 keeps text readable at very small scales.
        canvas.FontSize = Math.Max(5, s(fontSize));
        canvas.FontColor = colour;
        float w = s(300), h = s(fontSize * 1.4f);
        // The box is 1.4 font sizes tall, and its middle sits 0.36 font sizes above the baseline.
        // Example: size 56 at baseline 188 gives a 78.4-unit box centred at 167.84.
        float top = y(baseline - fontSize * 0.36f) - h / 2f;
        // OverflowBounds lets longer strings spread past the 300-unit box instead of being cut.
        canvas.DrawString(text, x(centreX) - w / 2f, top, w, h,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.OverflowBounds, 0);
    }
}
