using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;

namespace SyneVan;

public static class LocationService
{
    /// <summary>
    /// Minimum interval the foreground listener is asked for; a derived speed therefore normally
    /// spans about one listener interval.
    /// </summary>
    static readonly TimeSpan MinFixInterval = TimeSpan.FromSeconds(60);
    static bool _listening;
    static bool _wired;

    /// <summary>
    /// 1 m/s = 1.94384 kt, so a sensor speed of 5 m/s reports as about 9.7 kt.
    /// </summary>
    const double MetresPerSecondToKnots = 1.94384;
    // Never compute distance/time from consecutive rounded fixes closer
    // than this — two ~1 m reads 15 s apart is a 22 kt spike.
    static readonly TimeSpan MinDeriveInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Reference fix and its UTC time for deriving speed; the time stays at DateTime.MinValue until
    /// the first fix, so the first age check always passes.
    /// </summary>
    static Location? _speedRefFix;
    static DateTime _speedRefAt;

    public static Location? Current { get; private set; }
    public static string? LastError { get; private set; }

    // Recent SOG in knots, derived straight from the location sensor.
    public static double? SpeedKnots { get; private set; }
    public static DateTime? SpeedAt { get; private set; }
    public static bool PermissionDenied { get; private set; }
    public static event Action? LocationChanged;

    // Requests one best-accuracy fix and updates the speed from it; on
    // failure the last known speed is returned.
    public static async Task<double?> RefreshSpeedAsync()
    {
        try
        {
            var loc = await Geolocation.GetLocationAsync(
                new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10)));
            // A null fix leaves speed and reference untouched.
            if (loc == null) return SpeedKnots;
            UpdateSpeed(loc);
            return SpeedKnots;
        }
        catch { return SpeedKnots; }
    }

    /// <summary>
    /// Called from both the listener and the one-shot refresh, so their fixes share one reference.
    /// </summary>
    static void UpdateSpeed(Location fix)
    {
        var now = DateTime.UtcNow;
        // Prefer the sensor's own speed (m/s → kt); else derive from two
        // fixes ≥ 20 s apart.
        double? sog = fix.Speed is { } s && s >= 0
            ? s * MetresPerSecondToKnots
            : null;
        // Measured against the wall clock at arrival, not the fix timestamp.
        var refAge = now - _speedRefAt;
        if (sog == null && _speedRefFix != null
            && refAge >= MinDeriveInterval)
        {
            var metres = Location.CalculateDistance(
                _speedRefFix, fix, DistanceUnits.Kilometers) * 1000.0;
            // Example: 300 m over 60 s is 5 m/s, about 9.7 kt.
            sog = metres / refAge.TotalSeconds * MetresPerSecondToKnots;
        }
        // Advance the reference when a speed was obtained or when there is
        // no reference yet — never when this cycle was just too close to
        // the last one.
        if (sog != null || refAge >= MinDeriveInterval
            || _speedRefFix == null)
        {
            _speedRefFix = fix;
            _speedRefAt = now;
        }
        // When no speed could be had, the last value and its time are kept rather than cleared.
        if (sog != null)
        {
            SpeedKnots = sog;
            SpeedAt = now;
        }
    }

    public static async Task<bool> StartAsync()
    {
        // Repeat calls while listening skip the permission prompt and the last-known seed.
        if (_listening) return true;
        try
        {
            var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
            {
                PermissionDenied = true;
                LastError = status == PermissionStatus.Disabled
                    ? "Location is off on this device."
                    : "Location permission denied — tap to retry or open settings.";
                return false;
            }
            PermissionDenied = false;

            // Seeds Current from the cached fix so screens have a position before the first
            // listener update.
            var last = await Geolocation.GetLastKnownLocationAsync();
            if (last != null) SetCurrent(last);

            // The handler is added once for the app's lifetime; Stop does not remove it, so a
            // later Start must not add a second copy.
            if (!_wired)
            {
                Geolocation.LocationChanged += OnLocationChanged;
                _wired = true;
            }
            await Geolocation.StartListeningForegroundAsync(
                new GeolocationListeningRequest(GeolocationAccuracy.Best, MinFixInterval));
            _listening = true;
            LastError = null;
            return true;
        }
        catch (FeatureNotSupportedException)
        {
            LastError = "GPS not available on this device.";
            return false;
        }
        catch (Exception e)
        {
            LastError = e.Message;
            return false;
        }
    }

    // One-shot fix refresh without a permission prompt; continuous fixes
    // come from the listener.
    public static async Task<bool> RefreshFixAsync()
    {
        try
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            // Returns false without prompting; only StartAsync asks for permission.
            if (status != PermissionStatus.Granted) return false;
            var loc = await Geolocation.GetLocationAsync(
                new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(8)));
            if (loc == null) return false;
            // Unlike RefreshSpeedAsync, this fix updates position only, not speed.
            SetCurrent(loc);
            return true;
        }
        catch { return false; }
    }

    public static void Stop()
    {
        if (!_listening) return;
        try { Geolocation.StopListeningForeground(); }
        catch { /* ignore */ }
        _listening = false;
    }

    static void OnLocationChanged(object? sender, GeolocationLocationChangedEventArgs e)
    {
        // Speed is updated before Current so LocationChanged subscribers see the matching speed.
        UpdateSpeed(e.Location);
        SetCurrent(e.Location);
    }

    static void SetCurrent(Location location)
    {
        Current = location;
        // Every fix rewrites the stored config, so it runs on each listener update.
        Persist(location);
        LocationChanged?.Invoke();
    }

    // Persist for watch sync (watch may be out of range / cold-booting at
    // the moment of the demand, so the latest GPS fix also rides along
    // here).
    static void Persist(Location location)
    {
        var c = WatchSystemConfig.LoadFromPreferences();
        c.LatitudeDeg = location.Latitude;
        c.LongitudeDeg = location.Longitude;
        // Only latitude and longitude change; every other stored setting is loaded and written
        // back as it was.
        WatchSystemConfig.SaveToPreferences(c, false);
    }

    /// <summary>
    /// Example: -33.8567, 151.2153 formats as "33.857°S, 151.215°E".
    /// </summary>
    public static string Format(Location? l) =>
        l == null
            ? "—"
            : $"{Math.Abs(l.Latitude):0.000}°{(l.Latitude >= 0 ? "N" : "S")}, " +
              $"{Math.Abs(l.Longitude):0.000}°{(l.Longitude >= 0 ? "E" : "W")}";
}
