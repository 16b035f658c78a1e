using System;

namespace SyneVan;

/// <summary>
/// One place for "the boat's speed for race math" — the finish-line crossing speed and
/// everything that sets or adjusts a planned start off it.
/// </summary>
/// <remarks>
/// A real stated finish speed wins (a boat that finishes under tow or drift declares it);
/// otherwise the phone's measured speed over the ground is used.
/// </remarks>
public static class RaceSpeed
{
    /// <summary>The default stated finish speed.</summary>
    public const double DefaultFinishSpeedKnots = 6.0;

    /// <summary>True when a real stated finish speed is in force.</summary>
    public static bool UsingFinishSpeed =>
        AppSettings.UseFinishSpeed && AppSettings.FinishSpeedKnots > 0;

    /// <summary>
    /// The speed to treat the boat as having crossed the line at: the stated finish speed
    /// when one is in force, otherwise the phone's measured speed over the ground.
    /// Null when neither is available.
    /// </summary>
    public static double? Knots
        => UsingFinishSpeed ? AppSettings.FinishSpeedKnots : LocationService.SpeedKnots;

    /// <summary>
    /// When <see cref="Knots"/> was measured — null when a stated speed is in force, since
    /// then there is no measurement to time.
    /// </summary>
    public static DateTime? At => UsingFinishSpeed ? null : LocationService.SpeedAt;

    /// <summary>
    /// One line for the current speed reading, labelled with its source; a dash stands in
    /// for the number when there is no reading.
    /// </summary>
    public static string Describe()
    {
        // The label follows the source even with no number, so a missing stated speed never reads
        // as a missing SOG; with a reading of 5.96 the line shows "SOG 6.0 kt".
        if (Knots is not { } kt) return UsingFinishSpeed ? "finish —" : "SOG —";
        // One decimal place only: 5.96 and 6.04 both display as 6.0 kt.
        return UsingFinishSpeed ? $"finish {kt:0.0} kt" : $"SOG {kt:0.0} kt";
    }
}
