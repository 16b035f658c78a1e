using Microsoft.Maui.Devices.Sensors;

namespace SyneVan;

/// <summary>Pure state machine for the Ping Pal — turning location fixes
/// into "has the helper arrived?" decisions. No I/O, no UI.
///
/// The question isn't "am I near the spot right now?" — a helper bouncing
/// through town could walk past the drop site without stopping — it's
/// "did I leave and come back?". So the rules track how far this pass went
/// away and whether the helper is closing the distance again, not the
/// instantaneous distance (which a GPS accuracy wobble alone could flip).</summary>
public static class GpsPingCalc
{
    /// <summary>Two readings in a row calling a turn before the phase
    /// changes — debounces a single jittery reading.</summary>
    public const int ConfirmStreak = 2;

    /// <summary>How close counts as "arrived" is ~10% of the estimated
    /// walking range, floored at <see cref="MinReturnRadiusM"/> so a small
    /// range doesn't make the arrival zone uncomfortably tight.</summary>
    public const double ReturnFraction = 0.1;
    public const double MinReturnRadiusM = 30;

    /// <summary>Minimum distance the helper must have gone away to before
    /// a reading counts as a real "turn around". ~5% of range, floored.</summary>
    public const double TurnFraction = 0.05;
    public const double MinTurnMarginM = 40;

    /// <summary>Speed ceiling — fixes implying faster travel than this
    /// (~34 mph) are dropped as bad GPS rather than acted on.</summary>
    public const double MaxPlausibleSpeedMps = 15;

    /// <summary>How far the helper has to actually step away from the pin
    /// before the departure direction is locked onto. Until this happens
    /// the sample just sits as a candidate — see NoteDeparture.</summary>
    public const double DepartureMinM = 30;

    /// <summary>The minimum distance below which a reading can't be called
    /// "crossed past the pin" — a few meters of GPS jitter next to the
    /// pin isn't a person walking past it.</summary>
    public const double CrossMinM = 25;

    /// <summary>The departure direction locks onto the FIRST sample
    /// (rather than waiting for a confirming second one) only when that
    /// sample was taken within this long after the ping was posted.</summary>
    public const double DeparturePromptSecs = 45;

    /// <summary>Applies one location fix to a pin pass.</summary>
    public static void UpdateWithFix(GpsPingPass pass, double lat, double lon, DateTime sampledAt)
    {
        if (pass.IsResolved)
            return;

        var dist = DistanceMetres(pass.PingLat, pass.PingLon, lat, lon);

        // Outlier filter: if the jump from the last good reading is faster
        // than plausible travel, it's bad GPS, not the helper improbably
        // teleporting — skip it entirely (don't update last-distance/time
        // either, so one bad reading can't then poison the next one).
        if (pass.LastDistanceM is { } prevDist && pass.LastSampleAt is { } prevTime)
        {
            var dt = (sampledAt - prevTime).TotalSeconds;
            // With a dt of 10 s, a change in distance to the pin of more than 150 m is rejected.
            // Only the radial change is checked, so sideways movement at a constant distance is
            // never filtered. A zero or negative dt skips the check, so a repeated or out-of-order
            // timestamp is always accepted.
            if (dt > 0 && Math.Abs(dist - prevDist) > MaxPlausibleSpeedMps * dt)
                return;
        }

        // Range estimate: the farthest the helper has been from the pin
        // at any point on this pass. Only ever grows.
        if (pass.FurthestDistanceM is not { } furthest || dist > furthest)
            pass.FurthestDistanceM = dist;

        // LastDistanceM is set here and on every later path except the outlier return. Because of
        // that, this branch runs only on the first accepted fix.
        if (pass.LastDistanceM is null)
        {
            // First fix of the pass: nothing to compare against yet, so
            // seed the tracking values with this reading.
            pass.LastDistanceM = dist;
            pass.LastSampleAt = sampledAt;
            pass.AwayExtremeM = dist;
            pass.ClosestDistanceM = dist;
            pass.ClosestAt = sampledAt;
            NoteDeparture(pass, lat, lon, dist, sampledAt, firstSample: true);
            return;
        }

        NoteDeparture(pass, lat, lon, dist, sampledAt, firstSample: false);

        // Crossing: once the pass has come within the return radius, a
        // reading at least CrossMinM out on the opposite side of the pin
        // from the locked departure direction (negative dot product of the
        // two offsets) means the helper walked past the pin — arrived.
        if (pass.ClosestDistanceM is { } closest && pass.ReturnRadiusM is { } radius &&
            closest <= radius && dist >= CrossMinM &&
            pass.DepNorthM is { } depNorth && pass.DepEastM is { } depEast)
        {
            var (northM, eastM) = OffsetMetres(pass.PingLat, pass.PingLon, lat, lon);
            // The negative dot product means the angle between the current offset and the
            // departure offset is over 90°. In that case the helper is on the far side of the pin
            // from where they left it.
            if ((northM * depNorth + eastM * depEast) < 0)
            {
                pass.Phase = GpsPingPhase.Arrived;
                // These are updated before returning so the last reading stays consistent.
                // IsResolved then makes every later fix a no-op.
                pass.LastDistanceM = dist;
                pass.LastSampleAt = sampledAt;
                return;
            }
        }

        var turnMargin = pass.TurnMarginM;

        if (pass.Phase == GpsPingPhase.Away)
        {
            // Still outbound: track the farthest (turn-around) point, and
            // watch for a streak of readings clearly closer than that point
            // before switching to Returning.
            if (pass.AwayExtremeM is not { } away || dist > away)
            {
                pass.AwayExtremeM = dist;
                // Moving farther out resets the closest approach to this reading. That way the
                // closest approach measures only the inbound leg after the latest turn-around.
                pass.ClosestDistanceM = dist;
                pass.ClosestAt = sampledAt;
            }
            else if (pass.ClosestDistanceM is not { } closestSoFar || dist < closestSoFar)
            {
                pass.ClosestDistanceM = dist;
                pass.ClosestAt = sampledAt;
            }

            // The turn margin is the larger of 5% of the range and 40 m. With a 1000 m extreme,
            // the margin is 50 m, so a reading counts toward a turn only at 950 m or closer.
            if (pass.AwayExtremeM is { } awayExtreme && dist <= awayExtreme - turnMargin)
            {
                pass.TrendStreak++;
                if (pass.TrendStreak >= ConfirmStreak)
                {
                    pass.Phase = GpsPingPhase.Returning;
                    pass.TrendStreak = 0;
                }
            }
            else
            {
                pass.TrendStreak = 0;
            }
        }
        else
        {
            // Returning: track the closest approach, and watch for a streak
            // of readings going back out past it by the turn margin. Then:
            // if the closest approach was within the return radius the
            // helper arrived; otherwise this starts a new outbound leg.
            if (pass.ClosestDistanceM is null || dist < pass.ClosestDistanceM)
            {
                pass.ClosestDistanceM = dist;
                pass.ClosestAt = sampledAt;
            }

            // A reading counts toward going back out only when it is at least turnMargin past the
            // closest approach. Small wobble near the closest point resets the streak instead.
            if (pass.ClosestDistanceM is { } closestM && dist >= closestM + turnMargin)
            {
                pass.TrendStreak++;
                if (pass.TrendStreak >= ConfirmStreak)
                {
                    pass.TrendStreak = 0;
                    if (pass.ClosestDistanceM is { } confirmedClosest &&
                        pass.ReturnRadiusM is { } confirmedRadius &&
                        confirmedClosest <= confirmedRadius)
                    {
                        pass.Phase = GpsPingPhase.Arrived;
                    }
                    else
                    {
                        // The helper turned back outward without getting inside the return radius,
                        // so a new outbound leg starts from here. The extreme and closest values
                        // reset to this reading so the next turn is measured from this point.
                        pass.Phase = GpsPingPhase.Away;
                        pass.ClosestDistanceM = dist;
                        pass.ClosestAt = sampledAt;
                        pass.AwayExtremeM = dist;
                    }
                }
            }
            else
            {
                pass.TrendStreak = 0;
            }
        }

        pass.LastDistanceM = dist;
        pass.LastSampleAt = sampledAt;
    }

    /// <summary>Whether a pass the state machine never confirmed to
    /// arrival should still be force-resolved. Only a pass that is already
    /// Returning and has a recorded closest approach is resolved as
    /// arrived; anything else is left as it is.</summary>
    public static bool TryForceResolve(GpsPingPass pass)
    {
        if (pass.IsResolved)
            return false;
        // Away passes never force-resolve, even with a small closest approach, because they never
        // showed a confirmed turn back toward the pin.
        if (pass.Phase != GpsPingPhase.Returning)
            return false;
        if (pass.ClosestDistanceM is null || pass.ClosestAt is null)
            return false;
        pass.Phase = GpsPingPhase.Arrived;
        return true;
    }

    /// <summary>Locks the pass's departure direction (offset in metres,
    /// north/east, from the ping pin) once the phone is at least
    /// <see cref="DepartureMinM"/> out: immediately for an opening sample
    /// taken within <see cref="DeparturePromptSecs"/> of the ping,
    /// otherwise when two consecutive samples beyond that distance point
    /// the same way.</summary>
    static void NoteDeparture(GpsPingPass pass, double lat, double lon, double distanceM, DateTime sampledAt, bool firstSample)
    {
        if (pass.DepNorthM is not null)
            return;

        // Below 30 m out, the direction is dominated by GPS jitter. Clearing the candidate forces
        // two consecutive samples beyond 30 m before the direction commits.
        if (distanceM < DepartureMinM)
        {
            // Hasn't cleared the min-distance band, so no commitment — drop
            // the candidate so only a direction from samples beyond the band
            // can confirm the departure.
            pass.DepCandNorthM = null;
            pass.DepCandEastM = null;
            return;
        }

        var (north, east) = OffsetMetres(pass.PingLat, pass.PingLon, lat, lon);

        // Only an opening sample taken within 45 s of the ping commits at once. A later first
        // sample waits for a second sample pointing the same way.
        var firstSampleCounts = firstSample &&
                                 (sampledAt - pass.PingedAt).TotalSeconds <= DeparturePromptSecs;
        if (firstSampleCounts)
        {
            pass.DepNorthM = north;
            pass.DepEastM = east;
        }
        else
        {
            var candidate = pass.DepCandNorthM is { } candNorth &&
                            pass.DepCandEastM is { } candEast
                ? (northM: candNorth, eastM: candEast)
                : ((double northM, double eastM)?)null;
            // The candidate commits only when the new offset is within 90° of the previous
            // sample's offset (dot product above zero). The locked direction is the newer of the
            // two samples.
            var committed = candidate is { } cand && (north * cand.northM + east * cand.eastM) > 0;
            if (committed)
            {
                pass.DepNorthM = north;
                pass.DepEastM = east;
            }
        }

        // This candidate is stored even after a direction locks. It is harmless, because the early
        // return at the top of the method skips all later calls.
        pass.DepCandNorthM = north;
        pass.DepCandEastM = east;
    }

    /// <summary>Offset of (lat, lon) from the reference fix, in metres
    /// north/east. Local-tangent-plane approximation — not sub-metre
    /// accurate, but only needed to tell which way the helper walked.</summary>
    static (double northM, double eastM) OffsetMetres(double lat0, double lon0, double lat, double lon)
    {
        const double metresPerDegreeLat = 111320;
        // Longitude degrees shrink by cos(latitude). At 60° latitude, one degree of longitude is
        // about 55,660 m.
        var east = (lon - lon0) * metresPerDegreeLat * Math.Cos(lat0 * Math.PI / 180d);
        var north = (lat - lat0) * metresPerDegreeLat;
        return (north, east);
    }

    /// <summary>Straight-line distance via MAUI Essentials' Haversine.</summary>
    static double DistanceMetres(double lat1, double lon1, double lat2, double lon2)
    {
        var a = new Location(lat1, lon1);
        var b = new Location(lat2, lon2);
        // CalculateDistance returns kilometres, so it is scaled to metres to match every other
        // threshold in this class.
        return Location.CalculateDistance(a, b, DistanceUnits.Kilometers) * 1000;
    }
}
