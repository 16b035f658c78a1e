namespace SyneVan;

/// <summary>
/// The geometry behind the Scope (the horizon sight): how far away a rival should be from the
/// corrected-time gap and the speed over the ground, how tall its rig should look at that range —
/// to the eye past a phone held at arm's length, or through the camera at a given field of view
/// and zoom — and the clamps and steps for the Scope's heel, track-offset, field-of-view and zoom
/// controls. Pure functions apart from the fleet lists, which read the class bands for mast
/// heights and the per-boat track offsets.
/// </summary>
public static class HorizonSight
{
    /// <summary>Metres in a nautical mile.</summary>
    const double MetresPerNm = 1852.0;

    /// <summary>How far the phone is held from the eye when the drawn horizon is compared by eye.</summary>
    const double EyeToScreenCm = 40;

    /// <summary>Device-independent units per inch (MAUI's 160 per inch).</summary>
    const double DipsPerInch = 160;

    /// <summary>Height of the observer's eye above the water, standing on deck.</summary>
    const double EyeHeightM = 2.0;

    /// <summary>
    /// Distance to the horizon in nm is this times the square root of the height in metres
    /// (standard refraction included).
    /// </summary>
    const double HorizonNmPerRootMetre = 2.08;

    /// <summary>Heel is stepped in 5° steps either way and held within ±45°.</summary>
    const double MaxHeelDegrees = 45;

    /// <summary>The track offset runs from none up to 5 nm, in these steps.</summary>
    static readonly double[] OffsetStepsNm = { 0, 0.1, 0.25, 0.5, 1, 2, 3, 5 };

    /// <summary>The believable range for a camera's horizontal field of view.</summary>
    const double MinFovDegrees = 25, MaxFovDegrees = 110;

    /// <summary>From this distance up a range is written in nautical miles; below it, in metres.</summary>
    const double NmScaleFrom = 0.5;

    /// <summary>The zoom levels the Scope's −/+ buttons step through.</summary>
    public static readonly double[] ZoomSteps = { 1, 2, 3, 4, 6, 8, 10 };

    // ---- speed and distance ----

    /// <summary>
    /// The speed a rival's time gap converts to distance at. A boat ahead (positive gap) uses our
    /// speed: we have to sail to where it is. A boat behind uses its own: it has to sail to where we
    /// are — under IRC our speed scaled by their rating over ours, when both boats are IRC; under
    /// PHRF or mixed ratings there is no scaling. Null when we have no speed.
    /// </summary>
    public static double? RivalSogKnots(double? ourSog, HandicapType ourType, double ourRating,
        HandicapType theirType, double theirRating, TimeSpan delta)
    {
        if (ourSog is not double sog) return null;
        if (delta > TimeSpan.Zero) return sog;
        if (ourType == HandicapType.IRC && theirType == HandicapType.IRC && ourRating > 0 && theirRating > 0)
            return sog * theirRating / ourRating;
        return sog;
    }

    /// <summary>
    /// The along-course distance a corrected-time gap stands for at the given speed, in nm, as a
    /// size (the sign of the gap says ahead or behind). Null with no speed, a speed of zero or less,
    /// or a level gap.
    /// </summary>
    public static double? DistanceNm(TimeSpan delta, double? sogKnots)
    {
        if (sogKnots is not double sog || sog <= 0) return null;
        if (delta == TimeSpan.Zero) return null;
        return delta.Duration().TotalHours * sog;
    }

    /// <summary>
    /// The straight-line sight distance to a boat that is <paramref name="alongNm"/> along the
    /// course and <paramref name="offsetNm"/> to the side of our track. Null when there is no
    /// along-course distance.
    /// </summary>
    public static double? SightDistanceNm(double? alongNm, double offsetNm)
    {
        if (alongNm is not double along) return null;
        var side = ClampOffsetNm(offsetNm);
        return Math.Sqrt(along * along + side * side);
    }

    // ---- rig and heel ----

    /// <summary>Heel held within ±45°; the sign is the side (negative = port).</summary>
    public static double ClampHeelDegrees(double heelDeg)
        => double.IsNaN(heelDeg) ? 0 : Math.Clamp(heelDeg, -MaxHeelDegrees, MaxHeelDegrees);

    /// <summary>How far the boat is heeled, either side, in degrees.</summary>
    public static double HeelMagnitude(double heelDeg) => Math.Abs(ClampHeelDegrees(heelDeg));

    /// <summary>
    /// The rig's apparent height: a heeled mast leans over, so its masthead stands
    /// mast × cos(heel) above the water. Either side shortens it alike.
    /// </summary>
    public static double EffectiveMastM(double mastM, double heelDeg)
        => mastM * Math.Cos(HeelMagnitude(heelDeg) * Math.PI / 180.0);

    /// <summary>
    /// True when the boat is drawn running downwind under spinnaker: a boat sailing upright
    /// (under half a degree of heel, which reads as "upright"). Any heel means upwind under main.
    /// </summary>
    public static bool ShowsSpinnaker(double heelDeg) => HeelMagnitude(heelDeg) < 0.5;

    // ---- track offset and field of view ----

    /// <summary>The track offset held between none and the largest step.</summary>
    public static double ClampOffsetNm(double nm)
        => double.IsNaN(nm) ? 0 : Math.Clamp(nm, 0, OffsetStepsNm[^1]);

    /// <summary>The next offset step up (<paramref name="dir"/> &gt; 0) or down (&lt; 0) from <paramref name="nm"/>.</summary>
    public static double SteppedOffsetNm(double nm, int dir)
    {
        var now = ClampOffsetNm(nm);
        if (dir > 0)
        {
            foreach (var step in OffsetStepsNm)
                if (step > now + 1e-9) return step;
            return OffsetStepsNm[^1];
        }
        if (dir < 0)
        {
            for (var i = OffsetStepsNm.Length - 1; i >= 0; i--)
                if (OffsetStepsNm[i] < now - 1e-9) return OffsetStepsNm[i];
            return 0;
        }
        return now;
    }

    /// <summary>A camera's horizontal field of view held within the believable range.</summary>
    public static double ClampFovDegrees(double fovDeg) => Math.Clamp(fovDeg, MinFovDegrees, MaxFovDegrees);

    // ---- display ----

    /// <summary>True when a distance is written (and judged) in nautical miles rather than metres.</summary>
    public static bool IsNmScale(double nm) => Math.Abs(nm) >= NmScaleFrom;

    /// <summary>"850 m" under half a mile (to the nearest 10 m), "1.4 nm" under ten, "12 nm" beyond.</summary>
    public static string FormatDistanceNm(double nm)
    {
        if (!IsNmScale(nm))
            return $"{Math.Round(nm * MetresPerNm / 10) * 10:0} m";
        return Math.Abs(nm) < 10 ? $"{nm:0.0} nm" : $"{nm:0} nm";
    }

    // ---- screen geometry ----

    /// <summary>
    /// How tall a rig of <paramref name="mastM"/> at <paramref name="nm"/> should be drawn, in
    /// device units, so that it covers the real boat to an eye 40 cm behind the screen.
    /// </summary>
    public static double OnScreenHeightDips(double mastM, double nm)
    {
        if (nm <= 0) return double.PositiveInfinity;
        double cm = EyeToScreenCm * mastM / (nm * MetresPerNm);
        return cm / 2.54 * DipsPerInch;
    }

    /// <summary>
    /// The vertical field of view a view of <paramref name="width"/> × <paramref name="height"/>
    /// shows when its width spans the horizontal field <paramref name="fovDeg"/>.
    /// </summary>
    public static double VisibleVerticalFovDegrees(double fovDeg, double width, double height)
    {
        if (width <= 0 || height <= 0) return fovDeg;
        double halfTan = Math.Tan(fovDeg * Math.PI / 360.0) * height / width;
        return 2 * Math.Atan(halfTan) * 180.0 / Math.PI;
    }

    /// <summary>
    /// How tall a rig of <paramref name="mastM"/> at <paramref name="nm"/> appears on a camera view
    /// <paramref name="viewHeight"/> tall that shows <paramref name="verticalFovDeg"/> top to bottom.
    /// </summary>
    public static double SightHeightDips(double mastM, double nm, double viewHeight, double verticalFovDeg)
    {
        if (nm <= 0) return double.PositiveInfinity;
        return FocalDips(viewHeight, verticalFovDeg) * mastM / (nm * MetresPerNm);
    }

    /// <summary>
    /// The angle, in radians, between two rows of a camera view <paramref name="viewHeight"/> tall
    /// that shows <paramref name="verticalFovDeg"/> top to bottom.
    /// </summary>
    public static double AngleBetweenRowsRad(double y1, double y2, double viewHeight, double verticalFovDeg)
    {
        if (viewHeight <= 0) return 0;
        double f = FocalDips(viewHeight, verticalFovDeg);
        double mid = viewHeight / 2;
        return Math.Abs(Math.Atan((y2 - mid) / f) - Math.Atan((y1 - mid) / f));
    }

    /// <summary>The field of view left at a zoom: the tangent of the half-angle shrinks by the zoom.</summary>
    public static double ZoomedFovDegrees(double fovDeg, double zoom)
    {
        if (zoom <= 0) return fovDeg;
        return 2 * Math.Atan(Math.Tan(fovDeg * Math.PI / 360.0) / zoom) * 180.0 / Math.PI;
    }

    /// <summary>The pinhole distance, in device units, of a view of this height and vertical field.</summary>
    static double FocalDips(double viewHeight, double verticalFovDeg)
        => viewHeight / 2 / Math.Tan(verticalFovDeg * Math.PI / 360.0);

    // ---- fleet lists ----

    /// <summary>
    /// Every other started boat, fastest rating first (IRC by highest rating, then PHRF by lowest),
    /// with its gap — to us, or to the leader when we aren't racing — and the speed the gap
    /// converts at.
    /// </summary>
    public static List<(HandicapCalc.Standing Standing, TimeSpan Delta, double? RivalSogKnots)> RivalsByRating(
        IEnumerable<HandicapCalc.Standing> standings, bool weAreIn, double? sogKnots)
        => standings
            .Where(s => !s.IsSelf && s.HasStarted)
            .OrderBy(s => s.Type)
            .ThenBy(s => s.Type == HandicapType.IRC ? -s.Rating : s.Rating)
            .Select(s =>
            {
                var delta = weAreIn ? s.DeltaVsUs : s.OwedToLeader;
                return (s, delta, RivalSog(s, sogKnots, delta));
            })
            .ToList();

    /// <summary>
    /// The boats that can be sighted now, nearest first: another started boat whose gap turns into
    /// a distance, and whose masthead at that distance (counting its track offset) still stands
    /// above the horizon from the deck. The third element is the along-course distance in nm.
    /// </summary>
    public static List<(HandicapCalc.Standing Standing, TimeSpan Delta, double? DistanceNm)> SightableRivals(
        IEnumerable<HandicapCalc.Standing> standings, bool weAreIn, double? sogKnots)
    {
        List<ClassBand>? bands = null;
        var sightable = new List<(HandicapCalc.Standing Standing, TimeSpan Delta, double? DistanceNm, double SightNm)>();
        foreach (var s in standings)
        {
            if (s.IsSelf || !s.HasStarted) continue;
            var delta = weAreIn ? s.DeltaVsUs : s.OwedToLeader;
            if (DistanceNm(delta, RivalSog(s, sogKnots, delta)) is not double along) continue;
            double sightNm = SightDistanceNm(along, SightOffsets.For(s.Id)) ?? along;
            bands ??= FileManager.LoadClassBands();
            double mast = MastHeight.Of(s.MastHeightM, s.Class, bands, s.Type, s.Rating).Metres;
            if (sightNm > HorizonRangeNm(mast)) continue;
            sightable.Add((s, delta, along, sightNm));
        }
        return sightable.OrderBy(r => r.SightNm).Select(r => (r.Standing, r.Delta, r.DistanceNm)).ToList();
    }

    /// <summary>How far off a masthead of this height still shows above the horizon from the deck.</summary>
    static double HorizonRangeNm(double mastM)
        => HorizonNmPerRootMetre * (Math.Sqrt(EyeHeightM) + Math.Sqrt(Math.Max(0, mastM)));

    static double? RivalSog(HandicapCalc.Standing s, double? sogKnots, TimeSpan delta)
        => RivalSogKnots(sogKnots, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating, s.Type, s.Rating, delta);
}
