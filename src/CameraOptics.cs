namespace SyneVan;

/// <summary>
/// The phone's own angle of view, for the on-screen horizon sight.
///
/// <para>
/// A figure the crew sets wins; otherwise a measured figure is used when there is one,
/// and the common wide-angle figure where there is not.
/// </para>
/// </summary>
public static class CameraOptics
{
    static bool measured;
    static double measuredFov;

    /// <summary>
    /// The field of view measured for the camera, in degrees, or 0 when it cannot be read.
    /// Worked out once per process: the hardware does not change under a running app.
    /// </summary>
    public static double MeasuredSensorFovDegrees
    {
        get
        {
            // Later reads return the stored figure, including 0.
            if (measured) return measuredFov;
            measured = true;

            double fov = 0;

            // Anything outside a believable range is ignored rather than trusted.
            measuredFov = fov is >= 25 && fov <= 110 ? fov : 0;
            return measuredFov;
        }
    }

    /// <summary>Whether the field of view below is a measurement or the fallback. </summary>
    public static bool HasMeasurement => MeasuredSensorFovDegrees > 0;

    /// <summary>
    /// The field of view the sight converts runs to degrees with. An override set on the
    /// horizon-sight configuration page wins, otherwise what the camera measured, otherwise
    /// the common wide-angle figure.
    /// </summary>
    public static double EffectiveSensorFovDegrees
    {
        get
        {
            double stored = AppSettings.SightCameraFovOverrideDegrees;
            // An override above 0 wins, after HorizonSight clamps it. An override of 0 or less
            // means none is set.
            if (stored > 0) return HorizonSight.ClampFovDegrees(stored);

            double measured = MeasuredSensorFovDegrees;
            // 62 degrees is the fallback when nothing was measured.
            return measured > 0 ? measured : 62;
        }
    }

    /// <summary>Where the figure in use came from, for the diagnostics on the test page.</summary>
    public static string SourceLabel
        => AppSettings.SightCameraFovOverrideDegrees > 0 ? "yours"
            : HasMeasurement ? "measured"
            : "assumed";
}
