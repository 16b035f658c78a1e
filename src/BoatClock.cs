namespace SyneVan;

/// <summary>
/// The boat's local time, the single clock that elapsed time is measured against.
/// It is built on <see cref="WatchSystemConfig.BoatUtcOffsetMinutes"/>. When that
/// is null, the device's own clock is read. When it is set, this phone reads time
/// as if its clock ran in the boat's zone.
/// </summary>
public static class BoatClock
{
	/// <summary>The boat's UTC offset, or null when this phone follows its own zone.</summary>
	public static TimeSpan? Offset(WatchSystemConfig config) =>
		config.BoatUtcOffsetMinutes is { } m ? TimeSpan.FromMinutes(m) : null;

	/// <summary>
	/// Local time in the boat's zone. This is ordinary local time when
	/// <see cref="AppSettings.FollowDeviceTimeZone"/> is on or no offset is set.
	/// </summary>
	public static DateTime Now(WatchSystemConfig config)
	{
		// An offset is ignored while FollowDeviceTimeZone is on, so switching that setting changes
		// Now without touching the config.
		if (!AppSettings.FollowDeviceTimeZone && Offset(config) is { } o)
			// Unspecified kind, to match DateTime.Now.
			return DateTime.SpecifyKind(DateTime.UtcNow + o, DateTimeKind.Unspecified);
		return DateTime.Now;
	}

	/// <summary>Now(), with the config loaded on the spot.</summary>
	public static DateTime Now() => Now(WatchSystemConfig.LoadFromPreferences());

	/// <summary>This phone's own UTC offset, right now.</summary>
	public static TimeSpan DeviceOffset() => TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

	/// <summary>
	/// True when the boat's offset is in use and differs from this device's own
	/// offset.
	/// </summary>
	public static bool DeviceZoneDiffers(WatchSystemConfig config) =>
		!AppSettings.FollowDeviceTimeZone
		&& Offset(config) is { } o
		&& o != DeviceOffset();

	/// <summary>
	/// Moves a time read in the boat's zone onto this device's own zone. The time
	/// is unchanged while this phone follows its own zone or the boat has no offset.
	/// </summary>
	public static DateTime ToDeviceLocal(DateTime boatLocal, WatchSystemConfig config) =>
		AppSettings.FollowDeviceTimeZone || Offset(config) is not { } o
			? boatLocal : boatLocal - o + DeviceOffset();

	/// <summary>Pins the boat's clock to this phone's current zone.</summary>
	public static void PinToDevice(WatchSystemConfig config) =>
		config.BoatUtcOffsetMinutes = (int)DeviceOffset().TotalMinutes;

	/// <summary>
	/// Pins the boat's clock to this phone's zone once the race start has passed.
	/// This applies only when no offset is set and the race has not ended. It
	/// changes only the given config and returns true when it pinned.
	/// </summary>
	public static bool PinIfGunPassed(WatchSystemConfig config)
	{
		// An offset already set is never overwritten, so pinning happens at most once per race
		// setup.
		if (config.BoatUtcOffsetMinutes is not null
			|| !config.HasRaceStart || config.RaceEndedAt is not null
			|| DateTime.Now < config.EffectiveRaceStart)
			return false;
		PinToDevice(config);
		return true;
	}

	/// <summary>
	/// Loads the saved config and applies <see cref="PinIfGunPassed"/> to it. If a
	/// pin was made, the config is saved. This runs under the boat server's write
	/// gate.
	/// </summary>
	public static void PinIfGunPassedNow()
	{
		try
		{
			// Loading, pinning and saving all happen under one lock, so a concurrent server write
			// can't be lost in between.
			lock (BoatServer.WriteGate)
			{
				var config = WatchSystemConfig.LoadFromPreferences();
				if (PinIfGunPassed(config))
					WatchSystemConfig.SaveToPreferences(config, true);
			}
		}
		catch (Exception ex)
		{
			CrashLog.Record("Boat time (pin at the gun)", ex);
		}
	}

	/// <summary>The boat's clock for display, e.g. "UTC+09:30".</summary>
	public static string Describe(TimeSpan offset)
	{
		// The minus shown is U+2212, not a hyphen, and zero shows as "UTC+00:00".
		var sign = offset < TimeSpan.Zero ? "−" : "+";
		var abs = offset < TimeSpan.Zero ? -offset : offset;
		return $"UTC{sign}{abs.Hours:D2}:{abs.Minutes:D2}";
	}
}
