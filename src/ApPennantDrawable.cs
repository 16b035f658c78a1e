namespace SyneVan;

/// <summary>
/// The answering pennant: five red and white stripes laid across its length,
/// hoist to fly, with the flag tapering from a deep hoist to a shallower fly.
/// </summary>
/// <remarks>
/// Each stripe is drawn as a plain quad whose edges follow the taper, so the
/// flag's outline stays straight. Only the theme-invariant flag image is drawn
/// here, which keeps it reusable wherever the flag is needed.
/// </remarks>
public sealed class ApPennantDrawable : IDrawable
{
    /// <summary>How much of its height the fly keeps. At 0.55 the fly end is
    /// 55% of the hoist's height and the stripes narrow by 45% across the flag.</summary>
    private const float FlyHeight = 0.55f;

    public void Draw(ICanvas canvas, RectF r)
    {
        // Empty or negative bounds draw nothing, so no degenerate path is built.
        if (r.Width <= 0 || r.Height <= 0)
        {
            return;
        }

        float cy = r.Center.Y;

        // The height of a flag edge at fraction "t" along the flag's length
        // (0 = hoist, 1 = fly) — the hoist deep, the fly shallower.
        float HalfAt(float t) => r.Height / 2f * (1f - (1f - FlyHeight) * t);

        // Paint each stripe as its own quad, in its own fraction of the length.
        for (int s = 0; s < Stripes.Length; s++)
        {
            // Both edges come from fractions of the whole length, so each stripe shares its edge
            // exactly with its neighbour. With five stripes, stripe 2 spans t 0.4 to 0.6.
            float t0 = (float)s / Stripes.Length;
            float t1 = (float)(s + 1) / Stripes.Length;
            float x0 = r.Left + (r.Width * t0);
            float x1 = r.Left + (r.Width * t1);
            // These are half-heights about the centre line. In a rect 100 high, the hoist half is
            // 50, and at t 0.4 it is 50 × (1 − 0.45 × 0.4) = 41.
            float h0 = HalfAt(t0);
            float h1 = HalfAt(t1);

            var p = new PathF();
            p.MoveTo(x0, cy - h0);
            p.LineTo(x1, cy - h1);
            p.LineTo(x1, cy + h1);
            p.LineTo(x0, cy + h0);
            p.Close();

            // The fill colour is set afresh before every stripe.
            canvas.FillColor = Color.FromArgb(Stripes[s]);
            canvas.FillPath(p);
        }
    }

    /// <summary>The five stripes, hoist to fly: red / white / red / white / red.</summary>
    private static readonly string[] Stripes =
    [
        "#C8102E", // red
        "#F2F0EA", // white
        "#C8102E", // red
        "#F2F0EA", // white
        "#C8102E", // red
    ];
}
