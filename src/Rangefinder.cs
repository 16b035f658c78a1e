using System;

namespace SyneVan
{
    /// <summary>
    /// Range to a target as pure, testable math.
    ///
    /// The distance to a target seen from a known height is d = h / tan θ, where θ is
    /// the angle below the horizon.  A reading carries an honest error bound next to
    /// the number, because near the horizon a small angular error makes a large
    /// difference in distance.
    ///
    /// Every method is a static pure function, so the whole module is unit-testable.
    /// </summary>
    public static class Rangefinder
    {
        /// <summary>
        /// Smallest depression angle (radians) we will divide by.  Below this the
        /// reading is treated as undefined rather than clamped to a fictitious huge
        /// range.  0.02° ≈ 1.2 minutes of arc.
        /// </summary>
        public const double MinUsableRad = 0.00034906585039886593;

        /// <summary>
        /// A typical alignment error term.  0.15° ≈ 0.0026 rad.
        /// </summary>
        public const double TypicalAlignmentErrorRad = 0.002617993877991494;

        /// <summary>
        /// Distance to the target — d = h / tan θ.
        /// heightM: height from the waterline to the camera's optical centre (metres).
        /// deltaRad: the angle below the horizon.
        /// Returns null where the reading is undefined (zero/negative height, a negative
        /// angle, or an angle below MinUsableRad).
        /// </summary>
        public static double? DistanceMetres(double heightM, double deltaRad)
        {
            // A zero height would give a zero range and a negative one a negative range, so both
            // count as no reading.
            if (heightM <= 0) return null;
            if (deltaRad < 0) return null; // the horizon's eyesight angle is not data
            var a = deltaRad;
            // Guards the division: tan of 0.0003 rad is about 0.0003, so a 2 m camera would report
            // roughly 5.7 km from a sighting too fine to trust.
            if (a < MinUsableRad) return null;
            // For example, 2 m at 0.01 rad gives about 200 m.
            return heightM / Math.Tan(a);
        }

        /// <summary>
        /// The error half-width of a single distance reading (metres).
        /// Analytic derivative of d = h / tan θ in angle units:
        ///   |∂d/∂θ| = h / sin² θ
        /// so the error bound is h·Δθ / sin²θ, where Δθ is the angular error
        /// supplied in radians.
        ///
        /// Near the horizon the angle shrinks and sin²θ shrinks with it, so this
        /// bound blows up — a 100m target has far wider error bars than a 10m one.
        /// </summary>
        public static double ErrorMetres(double heightM, double deltaRad, double errorRad)
        {
            if (heightM <= 0) return 0;
            // Unlike DistanceMetres, a negative angle is folded to its magnitude here, so it still
            // yields a bound.
            var a = Math.Abs(deltaRad);
            // Returns 0 rather than null when the angle is unusable, so callers must check the
            // distance for null first.
            if (a < MinUsableRad) return 0;
            var sin = Math.Sin(a);
            // For example, 2 m, 0.01 rad and the typical 0.0026 rad error give about 52 m either
            // side of 200 m.
            return heightM * Math.Abs(errorRad) / (sin * sin);
        }

        /// <summary>Convert metres to nautical miles (1852 m).</summary>
        public static double MetresToNm(double metres) => metres / 1852.0;
    }
}
