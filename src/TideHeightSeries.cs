using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

/// <summary>
/// A tide height curve: the points a fetch returned, with the source it came from.
/// </summary>
public class TideHeightSeries
{
    public string Source { get; set; } = "";

    public List<TideHeightPoint> Points { get; set; } = new();

    /// <summary>The fewest points a curve needs to be worth using.</summary>
    public const int MinPoints = 4;

    public bool IsUsable => Points.Count >= MinPoints;

    /// <summary>
    /// Whether this curve came from the same source as <paramref name="tideSource"/>.
    /// </summary>
    public bool SameFetchAs(string? tideSource) =>
        !string.IsNullOrEmpty(Source) && string.Equals(Source, tideSource, System.StringComparison.Ordinal);

    /// <summary>
    /// The widest gap between two points that <see cref="HeightAt"/> will interpolate across.
    /// </summary>
    public static readonly System.TimeSpan MaxGap = System.TimeSpan.FromHours(2);

    /// <summary>
    /// Tide height in metres at <paramref name="t"/>, read off the curve with a cubic
    /// Hermite spline between the surrounding points. Null outside the curve, or where
    /// the points around <paramref name="t"/> are more than <see cref="MaxGap"/> apart.
    /// </summary>
    public double? HeightAt(System.DateTime t)
    {
        // Points must already be in strictly increasing time order; the binary search and the
        // spline both assume it, and From produces such a list.
        var p = Points;
        double slope(int i)
        {
            // Interior points take the slope between their two neighbours; the end points fall
            // back to the one-sided slope to their single neighbour.
            int lo = System.Math.Max(0, i - 1), hi = System.Math.Min(p.Count - 1, i + 1);
            double span = (p[hi].Time - p[lo].Time).TotalSeconds;
            return span <= 0 ? 0 : (p[hi].HeightM - p[lo].HeightM) / span;
        }

        // Readings exactly at the first or last point are allowed; one point alone gives no
        // segment to read along.
        if (p.Count < 2 || t < p[0].Time || t > p[^1].Time)
            return null;

        // Binary search for the surrounding pair.
        int l = 0, r = p.Count - 1;
        // The loop keeps p[l].Time <= t <= p[r].Time and ends with r == l + 1. With five points
        // and t between the third and fourth, it settles on l = 2, r = 3.
        while (r - l > 1)
        {
            int mid = (l + r) / 2;
            if (p[mid].Time <= t) l = mid; else r = mid;
        }

        var a = p[l]; var b = p[r];
        double seg = (b.Time - a.Time).TotalSeconds;
        // Two points sharing a timestamp would divide by zero, so the earlier reading stands.
        if (seg <= 0) return a.HeightM;
        // Too long a gap to fill.
        if (b.Time - a.Time > MaxGap) return null;

        // u runs from 0 at a to 1 at b. For a one-hour segment and t 15 minutes in, u = 0.25.
        double u = (t - a.Time).TotalSeconds / seg;
        // Slopes are in metres per second; multiplying by the segment length puts them in the
        // unit-interval form the Hermite basis expects.
        double d0 = slope(l) * seg, d1 = slope(r) * seg;   // tangents rescaled to this segment

        double u2 = u * u, u3 = u2 * u;
        double h00 = 2 * u3 - 3 * u2 + 1;
        double h10 = u3 - 2 * u2 + u;
        double h01 = -2 * u3 + 3 * u2;
        double h11 = u3 - u2;
        // At u = 0 this gives a.HeightM and at u = 1 it gives b.HeightM, so the curve passes
        // through every point.
        return h00 * a.HeightM + h10 * d0 + h01 * b.HeightM + h11 * d1;
    }

    /// <summary>
    /// Span of tide heights across [from, to] in metres, as (min, max).
    /// Null when the curve has no points in that window.
    /// </summary>
    public (double min, double max)? RangeBetween(System.DateTime from, System.DateTime to)
    {
        double? min = null, max = null;
        foreach (var p in Points)
            if (p.Time >= from && p.Time <= to)
            {
                // The first point in the window seeds both min and max.
                min = min is double m ? System.Math.Min(m, p.HeightM) : p.HeightM;
                max = max is double x ? System.Math.Max(x, p.HeightM) : p.HeightM;
            }
        return min is double lo && max is double hi ? (lo, hi) : null;
    }

    /// <summary>
    /// The series from <paramref name="from"/> on, keeping the last point before it so
    /// the spline can read heights right up to <paramref name="from"/>.
    /// </summary>
    public TideHeightSeries From(System.DateTime from)
    {
        // One reading per timestamp: the spline needs strictly increasing times.
        var pts = Points
            .GroupBy(p => p.Time)
            .Select(g => g.First())
            .OrderBy(p => p.Time).ToList();
        int i = pts.FindIndex(p => p.Time >= from);
        // When no point is at or after from, nothing is kept, even if earlier points exist.
        // Otherwise the one point just before from stays, so a segment covers from itself.
        var kept = i < 0 ? new List<TideHeightPoint>() : pts.Skip(System.Math.Max(0, i - 1)).ToList();
        return new TideHeightSeries { Source = Source, Points = kept };
    }
}
