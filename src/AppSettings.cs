namespace SyneVan;

public static class AppSettings
{
    private const string CrewSortBySurnameKey = "CrewSortBySurname";
    private const string SightCameraFovKey = "SightCameraFovDegrees";
    private const string SightUseCameraKey = "SightUseCamera";
    // The camera needs permission, which Android only asks for
    // from a visible screen. Set on the first tap of Sight; the page
    // that sees it start the camera once it is up, and clear it.
    private const string SightCameraStartPendingKey = "SightCameraStartPending";
    // The first time the Sight camera is explained (camera path).
    private const string SightPermissionNoteKey = "SightPermissionNoteShown";
    private const string MyCrewIdKey = "MyCrewId";
    private const string BoatIdKey = "BoatId";
    private const string PersonIdKey = "PersonId";
    private const string PersonNameKey = "PersonName";
    // When this device first ran, written once
    private const string FirstUsedAtKey = "FirstUsedAt";
    // The version we were running at the time
    private const string FirstUsedVersionKey = "FirstUsedVersion";
    private const string IsAdminDeviceKey = "IsAdminDevice";
    private const string BoatServerUrlKey = "BoatServerUrl";
    private const string BoatServerPortKey = "BoatServerPort";
    private const string LastSyncedAtKey = "LastSyncedAt";
    private const string MyInviteTokenKey = "MyInviteToken";
    private const string MyInviteKeyKey = "MyInviteKey";
    // Stamped when this device confirms it is a verified crew member.
    private const string MyClaimVerifiedAtKey = "MyClaimVerifiedAt";
    // The server's reason, set only when it turns the claim away; the
    // key must end the ask rather than leave it retrying forever.
    private const string MyClaimRejectedReasonKey = "MyClaimRejectedReason";
    // The colour scheme behind the Settings theme switcher. System by
    // default, so an install that never opens Settings behaves exactly
    // as it did before the switcher existed.
    private const string ThemeModeKey = "ThemeMode";
    // The display unit pref for the sight board's clock: 24-hour by
    // default, a habit of the sport.
    private const string Use24HourClockKey = "Use24HourClock";
    // How wind temperature is displayed: metric by default.
    private const string UseFahrenheitKey = "UseFahrenheit";
    // How wind, height, measures and boat length are shown: metric by
    // default, feet the opt-in.
    private const string UseFeetKey = "UseFeet";
    // The helm coaching warning's "already fired" marker — a stint's
    // start time as ticks, so the warning fires once and a chart Mark
    // Helm (which re-stamps the start) re-arms it.
    private const string HelmWarningFiredStintKey = "HelmWarningFiredStint";
    // On: this device follows the system time zone. The default
    // (off) displays against the boat's time zone — resolved from
    // its coordinates once, then kept offline — so the times match
    // the rigs the race software collects from.
    private const string FollowDeviceTimeZoneKey = "FollowDeviceTimeZone";
    // The group counter's chart editor lit or not. Device-local on
    // purpose (a session flag, not boat data).
    private const string ChartEditorModeKey = "ChartEditorMode";
    private const string WatchBatteryPercentKey = "WatchBatteryPercent";
    private const string WatchBatteryReportedAtKey = "WatchBatteryReportedAt";
    private const string LastWatchReportKey = "LastWatchReport";
    private const string LastWatchReportAtKey = "LastWatchReportAt";
    private const string LastWatchChannelEventKey = "LastWatchChannelEvent";
    private const string LastWatchChannelEventAtKey = "LastWatchChannelEventAt";
    // Per device, reset at session start:
    // a failed upload of an entry leaves it pending, and the next
    // successful one re-sends everything this device holds.
    private const string WatchSyncOutstandingKey = "WatchSyncOutstanding";
    private const string WatchSyncOutstandingReasonKey = "WatchSyncOutstandingReason";
    // The last remote change this device pulled: an
    // advisory to raise for the next foreground poll, never a signed
    // confirmation — the computed hash is still compared on arrival.
    // Per device, semi-advisory by nature.
    private const string LastCrewProfileUpdateKey = "LastCrewProfileUpdate";
    private const string LastCrewProfileUpdateAtKey = "LastCrewProfileUpdateAt";
    private const string LastCrewSyncKey = "LastCrewSync";
    private const string LastCrewSyncAtKey = "LastCrewSyncAt";
    // Whether local (device) alarm notifications are delivered. On
    // by default; off turns them off for this device only — the
    // boat's alarms keep firing on its clock. Needs a restart to take
    // effect (the plugin is configured once at launch).
    private const string NotificationsEnabledKey = "NotificationsEnabled";
    // Whether a system notification names each alarm while the app is
    // open. Off keeps yesterday's silence; BoatMessenger decides whether
    // to post at all.
    private const string PhoneAlarmsEnabledKey = "PhoneAlarmsEnabled";
    // Whether the swim page's first-time "Getting started" guide has
    // been permanently dismissed.
    private const string GettingStartedHiddenKey = "GettingStartedHidden";
    // The Windows firewall two-step must be *explained* before
    // it asks the administrator their password — the old code went
    // straight to the UAC prompt, which is the move we have been
    // deliberately not making and which a prompt-spotter rightly
    // refuses. Device-local, one-time.
    private const string WindowsFirewallAskExplainedKey = "WindowsFirewallAskExplained";
    // Whether the admin has finished the Getting started guide —
    // set by ticking "Finished" at its end, or by any tick-off at the
    // final intro. Completion is what removes the card; merely
    // registering won't.
    private const string GettingStartedFinishedKey = "GettingStartedFinished";
    // Whether the once-only ladder suggestion has been shown —
    // it appears at most once, the first time the guide is open and
    // nothing has been ticked.
    private const string GettingStartedLadderSeenKey = "GettingStartedLadderSeen";
    // Whether the device-specific Watch button guide has been shown.
    // Shown when the user first asks; Skip still records it as seen.
    private const string GettingStartedWatchGuideSeenKey = "GettingStartedWatchGuideSeen";
    // Which Getting started boxes this device has opened — intro cards
    // by section name, checklist entries by a stable key.
    // Device-local ("Next" looks informed now; a boat sharing one tablet
    // is the documented limit, the same as with the ticks).
    private const string GettingStartedVisitedKey = "GettingStartedVisited";
    // The settable ticks — what "all done" means now that the opening
    // boxes are read, not ticked. CSV of keys.
    private const string GettingStartedDoneKey = "GettingStartedDone";
    // Set by placing a backup export into a mapped folder — the find
    // that import searches for instead of making the admin browse for
    // the file. Empty until an export has been placed down by this
    // device.
    private const string BackupFolderNameKey = "BackupFolderName";
    // The winter preference bank: club favourites for projected
    // events, JSON, nothing else ever written (Contract 9 section 26.10).
    private const string FavouriteClubsKey = "FavouriteClubs";
    // My tide region: this device, the whole picture explicit.
    // TidesStationId and the place are empty until they are chosen —
    // a tide never silently starts somewhere.
    private const string TideRegionKey = "MyTideRegion";
    private const string TidesStationKey = "MyTidesStationId";
    private const string TidesLatKey = "MyTidesLatitudeDeg";
    private const string TidesLonKey = "MyTidesLongitudeDeg";
    private const string TidesPlaceKey = "MyTidesLocationName";
    // On: the predicted tide sine rides on the chart (default).
    private const string TidesOnChartKey = "MyShowTidesOnChart";
    // Set once tidesLat/Lon are the transferred sailing spot, so a
    // portable export never drags a different sailor's position along.
    private const string TidesPlaceOwnKey = "MyTidesPlaceOwn";
    public static string BoatName
    {
        get => BoatStore.Current.Name;
        // Trimmed, with null stored as "", so the shared store never holds null for the name.
        set => BoatStore.Update(s => s.Name = value?.Trim() ?? "");
    }

    public static double OurBoatRating
    {
        get => BoatStore.Current.Rating;
        set => BoatStore.Update(s => s.Rating = value);
    }

    public static HandicapType OurBoatRatingType
    {
        // Stored as int in the shared store; the cast back does not validate the number.
        get => (HandicapType)BoatStore.Current.RatingType;
        // Written as the enum's number, so renumbering HandicapType would change what stored boats
        // mean.
        set => BoatStore.Update(s => s.RatingType = (int)value);
    }

    // How the crew register is sorted: First by default, Last on
    // request. Device-local, display preference only.
    public static bool CrewSortBySurname
    {
        get => Preferences.Get(CrewSortBySurnameKey, false);
        set => Preferences.Set(CrewSortBySurnameKey, value);
    }

    public static string BoatFlag
    {
        get => BoatStore.Current.Flag;
        set => BoatStore.Update(s => s.Flag = value?.Trim() ?? "");
    }

    public static string SailNumber
    {
        get => BoatStore.Current.SailNumber;
        set => BoatStore.Update(s => s.SailNumber = value?.Trim() ?? "");
    }

    public static string Mmsi
    {
        get => BoatStore.Current.Mmsi;
        set => BoatStore.Update(s => s.Mmsi = value?.Trim() ?? "");
    }

    public static string BoatClass
    {
        get => BoatStore.Current.Class;
        set => BoatStore.Update(s => s.Class = value?.Trim() ?? "");
    }

    public static string BoatType
    {
        get => BoatStore.Current.BoatType;
        set => BoatStore.Update(s => s.BoatType = value?.Trim() ?? "");
    }

    // Metres throughout. 0 (default) = none entered — the record's
    // no-value convention (Wind Log 0.1).
    public static double BoatLengthMeters
    {
        get => BoatStore.Current.LengthMetres;
        set => BoatStore.Update(s => s.LengthMetres = value);
    }

    // Masthead height above the chart datum, metres. Default 0 = none
    // entered; read by the sight board's eye scaling.
    public static double MastHeightMeters
    {
        get => BoatStore.Current.MastHeightMetres;
        set => BoatStore.Update(s => s.MastHeightMetres = value);
    }

    /// <summary>
    /// An alias that reads the same shared value, with no conversion.
    /// </summary>
    public static double MastHeightM => MastHeightMeters;

    // The admin's override of the camera's horizontal FOV for the
    // sight board, degrees. 0 = none (the camera's reported value is
    // used); a positive value wins (a zoomed frame can make the
    // reported figure wrong). Stored clamped.
    public static double SightCameraFovOverrideDegrees
    {
        get => Preferences.Get(SightCameraFovKey, 0.0);
        // Zero and negative values both store 0, meaning no override. Anything positive is clamped
        // by HorizonSight before it is stored.
        set => Preferences.Set(SightCameraFovKey,
            value <= 0 ? 0.0 : HorizonSight.ClampFovDegrees(value));
    }
    // The Sight page's camera/chart switch. On by default: if the
    // camera can't start, the switch resets itself for this session
    // so the user sees the chart rather than a black box. Persisted —
    // the admin's choice sticks across a full exit and restart.
    public static bool SightUseCamera
    {
        get => Preferences.Get(SightUseCameraKey, true);
        set => Preferences.Set(SightUseCameraKey, value);
    }

    // Permanent per-boat heel tuning. Camera roll is unavailable on
    // Android through MAUI's CameraPosition, so heel stays the
    // always-usable running tool — its sign convention, arrow gestures
    // and clamp live with HorizonSight.
    public static double SightHeelDegrees
    {
        get => BoatStore.Current.SightHeelDegrees;
        // Clamped on write, so the shared store never holds a heel value outside HorizonSight's
        // range.
        set => BoatStore.Update(s => s.SightHeelDegrees = HorizonSight.ClampHeelDegrees(value));
    }

    // The boat's anchored finish reading, knots — changed on the race
    // desk only, never on a phone or a watch. 0 = no numeric reading;
    // a negative value is stored as 0.
    public static double FinishSpeedKnots
    {
        get => BoatStore.Current.FinishSpeedKnots;
        // For example, -2.5 is stored as 0, the no-reading value. Positive values are stored
        // unchanged.
        set => BoatStore.Update(s => s.FinishSpeedKnots = value < 0 ? 0 : value);
    }

    // On: a line's finish is judged by the on-water reading above.
    public static bool UseFinishSpeed
    {
        get => BoatStore.Current.UseFinishSpeed;
        set => BoatStore.Update(s => s.UseFinishSpeed = value);
    }

    // The weather-forecast model this boat uses ("best_match" by
    // default, or NOAA's HRRR / GFS so the display agrees with
    // wind apps reading those). Boat-wide now — the forecast engine
    // runs on the race desk alone: the page's edit modifies
    // the Boats file.
    public static string WeatherModel
    {
        get => BoatStore.Current.WeatherModel;
        // Only null falls back to "best_match". An empty or whitespace string is stored as given.
        set => BoatStore.Update(s => s.WeatherModel = value ?? "best_match");
    }
    // The need for the permission having been asked — set and cleared
    // as described at the constant above. A fresh Sight page with
    // this still set ignores its own switch (a back-navigated page
    // has its checkbox state intact) and shows the camera, which is
    // what the tap promised.
    public static bool SightCameraStartPending
    {
        get => Preferences.Get(SightCameraStartPendingKey, false);
        set => Preferences.Set(SightCameraStartPendingKey, value);
    }
    public static bool SightPermissionNoteShown
    {
        get => Preferences.Get(SightPermissionNoteKey, false);
        set => Preferences.Set(SightPermissionNoteKey, value);
    }

    // Our boat's home port — entered once in Settings, rendered as a
    // clickable pill in the swim page's board header that opens the
    // chart dialled to it. Empty until set there.
    public static string HomePort
    {
        get => BoatStore.Current.HomePort;
        set => BoatStore.Update(s => s.HomePort = value?.Trim() ?? "");
    }

    public static Guid? MyCrewId
    {
        // An absent or unparseable value reads as null, not Guid.Empty.
        get =>
            Guid.TryParse(Preferences.Get(MyCrewIdKey, ""), out var id)
                ? id : null;
        set
        {
            // Null removes the key, so the getter's TryParse fails and returns null.
            if (value == null)
                Preferences.Remove(MyCrewIdKey);
            else
                Preferences.Set(MyCrewIdKey, value.Value.ToString());
        }
    }

    // The watch-awareness gate's question ("my watch is None"),
    // asked once here — the gate, the Sail
    // wording's awareness-reading and the STOP's pilling path all read
    // exactly this, the same rule the crew register validated. False
    // with no claim made (nothing to assert) — the chooser's first
    // open then defaults to the kindly branch.
    public static bool MyWatchIsNone
    {
        get
        {
            // With no crew id, the answer is false without loading the crew files.
            if (MyCrewId is not { } me) return false;
            // Every read loads the whole known crew. An id not found there gives null, and null is
            // not equal to "None", so the result is false.
            return FileManager.LoadAllKnownCrew()
                .FirstOrDefault(c => c.Id == me)?.WatchType == "None";
        }
    }

    public static Guid? BoatId
    {
        get =>
            Guid.TryParse(Preferences.Get(BoatIdKey, ""), out var id)
                ? id : null;
        set
        {
            // This device's identity changed (ownership
            // transfer; the receive/exchange/transfer
            // persist path): carry the held data to the new
            // identity — the key is written, then the store is told
            // of the move from the old boat to the new one.
            var oldBoat = BoatId;
            // The old identity is read before the key is rewritten. After the write, BoatId
            // returns the new value and the store could no longer see where the data came from.
            WriteBoatIdKey(value);
            LocalStore.NoteBoatIdChanged(oldBoat, value,
                LocalStore.BoatIdChange.Carry);
        }
    }

    // The raw write, once the store has taken the source before it moves.
    private static void WriteBoatIdKey(Guid? value)
    {
        if (value == null)
            Preferences.Remove(BoatIdKey);
        else
            Preferences.Set(BoatIdKey, value.Value.ToString());
    }

    // The receiving half of the move-my-boat workflow (LocalStore BETA
    // section): adopt a file-proven boat identity — the whole identity,
    // lateral at every level. The notice is the Switch reason's, and the
    // former ring's data is held beside the new ring, the one supported
    // way of returning to the boat (BETA section > resolved decisions).
    internal static void MoveToBoat(Guid target)
    {
        // Moving to the boat already held is a no-op, so the store never gets a Switch notice from
        // a boat to itself.
        if (BoatId is { } current && current == target) return;
        var oldBoat = BoatId;
        WriteBoatIdKey(target);
        LocalStore.NoteBoatIdChanged(oldBoat, target,
            LocalStore.BoatIdChange.Switch);
    }

    // Assign once, return thereafter. Safe to call repeatedly — the
    // first call generates, every later call reads.
    public static Guid EnsureBoatId()
    {
        if (BoatId is { } existing) return existing;
        var fresh = Guid.NewGuid();
        // This goes through the BoatId setter, so the store is told of a Carry from no boat (null)
        // to the fresh one.
        BoatId = fresh;
        return fresh;
    }

    // Minted on the first read and kept thereafter.
    public static Guid PersonId
    {
        get
        {
            // An unparseable or absent value is replaced by a new id on the spot. Reading this
            // property can therefore write Preferences.
            if (Guid.TryParse(Preferences.Get(PersonIdKey, ""), out var id))
                return id;
            var minted = Guid.NewGuid();
            Preferences.Set(PersonIdKey, minted.ToString());
            return minted;
        }
        // The setter writes any Guid as given, Guid.Empty included.
        set => Preferences.Set(PersonIdKey, value.ToString());
    }

    // Classification only — never a gate ("let them in as a stranger" is the recovery).
    public static string PersonName
    {
        get => Preferences.Get(PersonNameKey, "");
        // Trimmed, with null stored as "". A blank name is allowed.
        set => Preferences.Set(PersonNameKey, value?.Trim() ?? "");
    }

    // Surfaced read-only on the Admin page's System information
    // chunk. Absent until the first launch after this field was added.
    public static DateTime? FirstUsedAt => FirstOpened.Parse(
        Preferences.Get(FirstUsedAtKey, ""));

    public static string FirstUsedVersion =>
        Preferences.Get(FirstUsedVersionKey, "");

    // Our own WorldTides API key, if we hold one — text this device
    // supplies directly: Settings' text fields run local render off
    // this device's own prefs and never read the boat's synced settings
    // (a deliberate carve-out).
    public static string WorldTidesApiKey
    {
        // This key has no constant of its own, so a rename must change both the getter and the
        // setter string.
        get => Preferences.Get("WorldTidesApiKey", "");
        // Trimmed on write, and null stored as "".
        set => Preferences.Set("WorldTidesApiKey", value?.Trim() ?? "");
    }

    // The tide region in force here. The whole picture,
    // explicit — Off and NotSet are both "nothing fetched, nothing
    // drawn, no chasing"; the difference is only what the picker
    // shows. An unknown stored value reads as NotSet, never as a
    // surprise region.
    public static TideRegion TideRegion
    {
        get
        {
            var raw = Preferences.Get(TideRegionKey, (int)TideRegion.NotSet);
            // An unknown stored number, for example from a removed enum member, falls back to
            // NotSet.
            return Enum.IsDefined(typeof(TideRegion), raw)
                ? (TideRegion)raw
                : TideRegion.NotSet;
        }
        set => SetTideInt(TideRegionKey, (int)value);
    }

    // The CO-OPS stationId the chart fetches and chases. Empty until
    // a station is chosen in the picker.
    public static string TidesStationId
    {
        get => Preferences.Get(TidesStationKey, "");
        // Trimmed first, so a whitespace-only station is stored as "", the unchosen state.
        set => SetTideString(TidesStationKey, value?.Trim() ?? "");
    }

    // The sailing place — the station picker's map centre. Null
    // until a place is entered, or imported from the boat.
    public static double? TidesLatitudeDeg
    {
        // Presence of the key decides null here too, since 0.0 is a real coordinate.
        get =>
            Preferences.ContainsKey(TidesLatKey)
                ? Preferences.Get(TidesLatKey, 0.0)
                : null;
        set
        {
            // Any write, null included, marks the place as this device's own, so legacy adoption
            // will no longer move it.
            Preferences.Set(TidesPlaceOwnKey, true);
            SetTideDouble(TidesLatKey, value);
        }
    }

    public static double? TidesLongitudeDeg
    {
        get =>
            Preferences.ContainsKey(TidesLonKey)
                ? Preferences.Get(TidesLonKey, 0.0)
                : null;
        set
        {
            Preferences.Set(TidesPlaceOwnKey, true);
            SetTideDouble(TidesLonKey, value);
        }
    }

    // The nearby town, when known — inbound geocode, gracefully
    // degradable. Empty until a place is entered; the place
    // never blocks on a name.
    public static string TidesLocationName
    {
        get => Preferences.Get(TidesPlaceKey, "");
        // Trimmed first, so a blank name compares equal to "" and is not reported twice.
        set => SetTideString(TidesPlaceKey, value?.Trim() ?? "");
    }

    // The per-user chart preference: predicted tide sine on the chart,
    // or keep clean. Default on. Independent of the region —
    // flipping it off keeps the fetched curve here, so flipping it back
    // on draws with no network.
    public static bool ShowTidesOnChart
    {
        get => Preferences.Get(TidesOnChartKey, true);
        set
        {
            // An absent key reads as null here, not as the default true. The first explicit write
            // therefore always notes a backup change, even when it writes true.
            var was = Preferences.ContainsKey(TidesOnChartKey)
                ? Preferences.Get(TidesOnChartKey, true) : (bool?)null;
            Preferences.Set(TidesOnChartKey, value);
            if (was != value) PersonalBackupService.NoteChanged();
        }
    }

    // Setters for the tide keys go through these; a real
    // change is reported to the personal backup.
    private static void SetTideInt(string key, int value)
    {
        // When the key is absent, "was" is null, so any first write counts as a change. Writing
        // the same value again does not.
        var was = Preferences.ContainsKey(key) ? Preferences.Get(key, 0) : (int?)null;
        Preferences.Set(key, value);
        if (was != value) PersonalBackupService.NoteChanged();
    }

    private static void SetTideString(string key, string value)
    {
        // The same rule for strings: the first write of even an empty string is reported, because
        // null differs from "".
        var was = Preferences.ContainsKey(key) ? Preferences.Get(key, "") : null;
        Preferences.Set(key, value);
        if (was != value) PersonalBackupService.NoteChanged();
    }

    private static void SetTideDouble(string key, double? value)
    {
        // A null value removes the key, so the getters read null again rather than 0. Removing a
        // key that was never there reports no change.
        var was = Preferences.ContainsKey(key) ? Preferences.Get(key, 0.0) : (double?)null;
        if (value is double v) Preferences.Set(key, v);
        else Preferences.Remove(key);
        if (was != value) PersonalBackupService.NoteChanged();
    }

    // The settings portal's one-time upgrade: an OLD
    // install's per-user toggles survive — provided the user had
    // already chosen, else the defaults are theirs. Adopt the
    // window's legacy memory only where this device has no record;
    // never overwrite a choice, never a partial picture.
    public static void AdoptLegacyTideRegion(TideRegion? region)
    {
        // NotSet and undefined values are refused, so a legacy record that never chose cannot
        // create the key and block a later, real adoption. A boxed nullable is checked as its
        // underlying enum value.
        if (region is null
            || region == TideRegion.NotSet
            || !Enum.IsDefined(typeof(TideRegion), region)) return;
        // The test is presence of the key, not its value, so a region this device already stored
        // wins even when it is Off.
        if (!Preferences.ContainsKey(TideRegionKey))
            TideRegion = region.Value;
    }

    public static void AdoptLegacyTidesStation(string station)
    {
        // A blank legacy station is ignored, and any stored station, even an empty one, blocks
        // adoption.
        if (!string.IsNullOrWhiteSpace(station)
            && !Preferences.ContainsKey(TidesStationKey))
            TidesStationId = station;
    }

    public static void AdoptLegacyTidesPlace(
        double? lat, double? lon, string name)
    {
        // Both coordinates must be present; half a position is never adopted, even when a name
        // comes with it.
        if (lat is not double v || lon is not double w) return;
        // The own-place flag is set by the latitude and longitude setters themselves, so the first
        // legacy adoption also marks the place as this device's and every later adoption leaves
        // the position alone.
        if (!Preferences.Get(TidesPlaceOwnKey, false))
        {
            TidesLatitudeDeg = v;
            TidesLongitudeDeg = w;
        }
        // The legacy name is adopted only while the stored position still equals the legacy one. A
        // name therefore never labels a different place, and a name already held is never
        // overwritten.
        if (!string.IsNullOrWhiteSpace(name)
            && !Preferences.ContainsKey(TidesPlaceKey)
            && TidesLatitudeDeg == v && TidesLongitudeDeg == w)
            TidesLocationName = name;
    }

    public static void AdoptLegacyShowTidesOnChart(bool? show)
    {
        // Only false is adopted, because true is already the default. Adopting true would only
        // create a key and change nothing a user sees.
        if (show == false && !Preferences.ContainsKey(TidesOnChartKey))
            ShowTidesOnChart = false;
    }

    // The WorldTides chase's last fetch time: written at a fetch,
    // null until one has run.
    public static DateTime? WorldTidesLastFetchAt
    {
        // The range check keeps new DateTime from throwing on a stored tick count that is out of
        // range. Zero, negative, blank or garbled values all read as null.
        get => long.TryParse(Preferences.Get("WorldTidesLastFetchTicks", ""), out var ticks)
            && ticks > 0 && ticks <= DateTime.MaxValue.Ticks
                ? new DateTime(ticks) : null;
    }

    // Region-agnostic twin of the above (BOAT-CENTRIC-TIDES): read by
    // the new fetch path's self-expiry.
    public static DateTime? TidesLastFetchAt
    {
        // The same guard as WorldTidesLastFetchAt, over its own key.
        get => long.TryParse(Preferences.Get("TidesLastFetchTicks", ""), out var ticks)
            && ticks > 0 && ticks <= DateTime.MaxValue.Ticks
                ? new DateTime(ticks) : null;
    }

    // Called by the fetch path on completion.
    public static void NoteTidesFetched(DateTime at)
    {
        // Ticks are stored as text, with the DateTime's Kind dropped, so the value reads back as
        // Unspecified.
        Preferences.Set("TidesLastFetchTicks", at.Ticks.ToString());
    }

    // Where that fetch was done from: a board in boats requested on
    // the beach must not serve a days-old curve because its last
    // fetch was on the water, so the new path re-fetches after a
    // move even inside the day throttle (boat-centric tides
    // register, decision 1). Null until a fetch has run with a
    // position known at the time.
    public static double? WorldTidesLastFetchLat =>
        Preferences.ContainsKey("WorldTidesLastFetchLat")
            ? Preferences.Get("WorldTidesLastFetchLat", 0.0)
            : null;

    public static double? WorldTidesLastFetchLon =>
        Preferences.ContainsKey("WorldTidesLastFetchLon")
            ? Preferences.Get("WorldTidesLastFetchLon", 0.0)
            : null;

    public static void NoteWorldTidesFetch(DateTime at, double lat, double lon)
    {
        // The time and the position are written together, so a later read sees where the fetch at
        // that time was made.
        Preferences.Set("WorldTidesLastFetchTicks", at.Ticks.ToString());
        Preferences.Set("WorldTidesLastFetchLat", lat);
        Preferences.Set("WorldTidesLastFetchLon", lon);
    }

    // Adopt the old window memory key once — only where no key is
    // held yet, per the upgrade pattern.
    public static void AdoptLegacyWorldTidesKey(string key)
    {
        // A key already held here wins. A blank legacy key never replaces anything.
        if (string.IsNullOrWhiteSpace(key)
            || !string.IsNullOrWhiteSpace(WorldTidesApiKey))
            return;
        WorldTidesApiKey = key;
    }

    // Record when this device first ran — called
    // every launch; records only the very first. Preferences persist
    // through installs, so an update keeps the first-use date.
    public static void NoteFirstUse()
    {
        try
        {
            // FirstUsedAt is the gate, and its key is written last. If the write fails part way,
            // the next launch finds no time and records both values again.
            if (FirstUsedAt != null) return;
            Preferences.Set(FirstUsedVersionKey, CurrentVersionText());
            // Shared format — round-trip-exact across device setting
            // changes: adopting an earlier value from a
            // synced IsAdmin entry must read back equal next launch.
            Preferences.Set(FirstUsedAtKey,
                FirstOpened.Format(DateTime.UtcNow));
        }
        catch (Exception ex)
        {
            CrashLog.Record("FirstUse", ex);
        }
    }

    // Adopt the admin's earlier first-use time once a sync delivers it.
    // Earlier-wins, time and version together — a
    // genuinely later first use can never displace the earliest.
    public static void AdoptEarlierFirstUse(DateTime? at, string version)
    {
        // A missing time, or one FirstOpened.Replaces turns down, leaves both the stored time and
        // the stored version untouched.
        if (at is not { } time
            || !FirstOpened.Replaces(FirstUsedAt, time, DateTime.UtcNow))
            return;
        // The version is written before the time for the same reason as in NoteFirstUse: the time
        // is the value that decides.
        Preferences.Set(FirstUsedVersionKey, version?.Trim() ?? "");
        Preferences.Set(FirstUsedAtKey, FirstOpened.Format(time));
    }

    private static string CurrentVersionText()
    {
        try
        {
            // Any failure reading the app info gives "", so the first-use time is still recorded.
            return AppInfo.Current.VersionString + " (" +
                   AppInfo.Current.BuildString + ")";
        }
        catch (Exception) { return ""; }
    }

    // True on the member whose crew row is the boat's
    // owner (an authority grant, set by the facility during setup).
    // Defaults false so a fresh install shows only the chart until
    // setup grants it. This flag gates BOTH the Settings and the
    // Admin portals — a non-admin crew device sees the chart page
    // only.
    public static bool IsAdminDevice
    {
        get => Preferences.Get(IsAdminDeviceKey, false);
        set => Preferences.Set(IsAdminDeviceKey, value);
    }

    // The boat fact today — null while the row's owner field holds the
    // released sentinel or is disengaged, which are different facts and
    // must never collapse into this same null (manifest Pass 2).
    public static Guid? BoatOwnerCrewId
    {
        get =>
            Guid.TryParse(BoatStore.Current.OwnerCrewId, out var id) && id != Guid.Empty
                ? id : null;
        // Null is written as "", which reads back as disengaged. To release the boat, pass
        // Guid.Empty, which is written out verbatim.
        set => BoatStore.Update(s => s.OwnerCrewId = value?.ToString() ?? "");
    }

    // The deliberate-vacuum sentinel, verbatim (Guid.Empty) —
    // parses as a Guid but is not a pick: a phone reading it names no one and elects no
    // supervisor (CrewRules.TwoEyedBeingsNow heads note).
    public static bool BoatOwnerReleased =>
        Guid.TryParse(BoatStore.Current.OwnerCrewId, out var id) && id == Guid.Empty;

    // The snapshot's raw string, ready for WatchPayload's carrier check.
    public static string BoatOwnerOnWire =>
        BoatStore.Current.OwnerCrewId ?? "";

    // This device's chart editor on/off — a
    // device-LOCAL session flag, NOT a synced setting: anchoring a
    // line is live race-desk work, never shared data. On = the
    // chart's Laid/Adjust/Clear group is offered (Admin and desk
    // path); off = clean chart and chaseable race desk.
    public static bool ChartEditorMode
    {
        get => Preferences.Get(ChartEditorModeKey, false);
        set => Preferences.Set(ChartEditorModeKey, value);
    }

    // The race desk's own laptop resource server. Empty = no
    // server claimed — "setup hasn't happened", a first-class state,
    // not an error. Host name or bare IP; stored normalised by
    // NormaliseServerUrl.
    public static string BoatServerUrl
    {
        get => Preferences.Get(BoatServerUrlKey, "");
        set => Preferences.Set(BoatServerUrlKey, NormaliseServerUrl(value));
    }

    // 0 = use the default.
    public static int BoatServerPort
    {
        get => Preferences.Get(BoatServerPortKey, 0);
        // Stored as given; nothing here range-checks the port.
        set => Preferences.Set(BoatServerPortKey, value);
    }

    private static string NormaliseServerUrl(string? raw)
    {
        var trimmed = (raw ?? "").Trim().TrimEnd('/');
        if (trimmed.Length == 0) return trimmed;
        // The server serves plain HTTP only — a pinned device's URL
        // migrates to HTTP silently, no re-pairing and no operator
        // action; a bare host gets the http:// prefix.
        if (trimmed.StartsWith("https://",
            StringComparison.OrdinalIgnoreCase))
            return "http://" + trimmed.Substring("https://".Length);
        if (!trimmed.StartsWith("http://",
            StringComparison.OrdinalIgnoreCase))
            return "http://" + trimmed;
        return trimmed;
    }

    /// <summary>
    /// A crew client is any non-admin device that holds a server address. An admin device is never
    /// a client, even with a server set.
    /// </summary>
    public static bool IsCrewClientDevice =>
        !IsAdminDevice && !string.IsNullOrWhiteSpace(BoatServerUrl);

    // The colour scheme behind the Settings theme switcher. Device-
    // local like the other display preferences. Stored as the enum's
    // number; absent reads as System.
    public static ThemeMode ThemeMode
    {
        // The stored int is cast without a range check; the key is absent only until the first
        // write.
        get => (ThemeMode)Preferences.Get(ThemeModeKey, (int)ThemeMode.Auto);
        set => Preferences.Set(ThemeModeKey, (int)value);
    }

    // The crew-client's own record of its last accepted sync
    // (manifest item 30) — sorting evidence now, cursor model
    // later (manifest item 9). Null until the first accept.
    public static DateTime? LastSyncedAt
    {
        // The round-trip "o" form written by the setter parses back. A blank or garbled value
        // reads as null.
        get => DateTime.TryParse(Preferences.Get(LastSyncedAtKey, ""),
            out var t) ? t : null;
        set
        {
            if (value is null) Preferences.Remove(LastSyncedAtKey);
            else Preferences.Set(LastSyncedAtKey, value.Value.ToString("o"));
        }
    }

    // Our own invite token + key, as last handed back by Join — this
    // device's union identity, device-local, never a synced
    // roster field (re-pairing refreshes
    // them, and the old pair ceases resolving at the server immediately).
    public static string MyInviteToken
    {
        get => Preferences.Get(MyInviteTokenKey, "");
        // Trimmed, with null stored as "".
        set => Preferences.Set(MyInviteTokenKey, (value ?? "").Trim());
    }

    public static string MyInviteKey
    {
        get => Preferences.Get(MyInviteKeyKey, "");
        set => Preferences.Set(MyInviteKeyKey, (value ?? "").Trim());
    }

    // What the server last concluded about this device's held union —
    // THE one authority for who the device is now: a verified identity
    // lets this device into the boat when its crew row is gone.
    // Stamped by Claim ack, by any GET that carried
    // the held pair (the in-roster case is verification too), and by
    // the request for one that starts from a matched row's official
    // invite (the ordinary instance — those pages don't send the
    // held-pair convention). Reset only at a name, token, id-establishing
    // invite or boat-id change; never a timer (an offshore fortnight must
    // not un-verify a crew member). Absent until this device has been
    // verified. Surface this as "Last verified by the boat" when a
    // handle is needed: "Verified at" reads as a manufacturing date.
    public static DateTime? MyClaimVerifiedAt
    {
        // Stored in the round-trip "o" form; an absent or unparseable value reads as null, "not
        // verified".
        get => DateTime.TryParse(Preferences.Get(MyClaimVerifiedAtKey, ""),
            out var t) ? t : null;
        set
        {
            if (value is null) Preferences.Remove(MyClaimVerifiedAtKey);
            else Preferences.Set(MyClaimVerifiedAtKey, value.Value.ToString("o"));
        }
    }

    // What the server said when it last turned this device away — the
    // rejected ask must END there (one ask, then the version-installed
    // note; clearing happens only on a false→true verification, an
    // explicit identity change, or a device move). Display only: it's a
    // reason to show ("the boat would not accept the identity shown"),
    // never a decision the app acts on. Absent unless the server has
    // ever said no.
    public static string? MyClaimRejectedReason
    {
        get
        {
            // An empty stored string reads as null. The setter removes the key for blank input, so
            // a reason is never stored blank.
            var reason = Preferences.Get(MyClaimRejectedReasonKey, "");
            return reason.Length == 0 ? null : reason;
        }
        set
        {
            // Whitespace-only input clears the reason, and anything else is stored trimmed.
            if (string.IsNullOrWhiteSpace(value))
                Preferences.Remove(MyClaimRejectedReasonKey);
            else
                Preferences.Set(MyClaimRejectedReasonKey, value.Trim());
        }
    }

    // The last battery percent a phone or watch reported. Absent until
    // a phone or watch has reported.
    public static double? WatchBatteryPercent
    {
        get =>
            Preferences.Get(WatchBatteryPercentKey, double.NaN) is double v && !double.IsNaN(v)
                ? v : null;
        set
        {
            // Null removes the key, and the getter then returns the NaN default, which reads as
            // null.
            if (value is null) Preferences.Remove(WatchBatteryPercentKey);
            else Preferences.Set(WatchBatteryPercentKey, value.Value);
        }
    }

    // When that report arrived — the timeout's own clock
    // (LastWatchChannelEventAt's twin for the battery side).
    public static DateTime? WatchBatteryReportedAt
    {
        // Stored with "o" by the setter below; an unparseable value reads as null.
        get => DateTime.TryParse(Preferences.Get(WatchBatteryReportedAtKey, ""),
            out var t) ? t : null;
        set
        {
            if (value is null) Preferences.Remove(WatchBatteryReportedAtKey);
            else Preferences.Set(WatchBatteryReportedAtKey, value.Value.ToString("o"));
        }
    }

    // The last watch entry on the wire. Empty until a watch has
    // reported; display only.
    public static string LastWatchReport
    {
        get => Preferences.Get(LastWatchReportKey, "");
        // Null is stored as "", the same as never reported.
        set => Preferences.Set(LastWatchReportKey, value ?? "");
    }

    public static DateTime? LastWatchReportAt
    {
        get => DateTime.TryParse(Preferences.Get(LastWatchReportAtKey, ""),
            out var t) ? t : null;
        set
        {
            if (value is null) Preferences.Remove(LastWatchReportAtKey);
            else Preferences.Set(LastWatchReportAtKey, value.Value.ToString("o"));
        }
    }

    public static string LastCrewProfileUpdate
    {
        get => Preferences.Get(LastCrewProfileUpdateKey, "");
        set => Preferences.Set(LastCrewProfileUpdateKey, value ?? "");
    }

    public static DateTime? LastCrewProfileUpdateAt
    {
        get => DateTime.TryParse(Preferences.Get(LastCrewProfileUpdateAtKey, ""),
            out var t) ? t : null;
        set
        {
            if (value is null) Preferences.Remove(LastCrewProfileUpdateAtKey);
            else Preferences.Set(LastCrewProfileUpdateAtKey, value.Value.ToString("o"));
        }
    }

    public static string LastCrewSync
    {
        get => Preferences.Get(LastCrewSyncKey, "");
        set => Preferences.Set(LastCrewSyncKey, value ?? "");
    }

    public static DateTime? LastCrewSyncAt
    {
        get => DateTime.TryParse(Preferences.Get(LastCrewSyncAtKey, ""),
            out var t) ? t : null;
        set
        {
            if (value is null) Preferences.Remove(LastCrewSyncAtKey);
            else Preferences.Set(LastCrewSyncAtKey, value.Value.ToString("o"));
        }
    }

    // The most recent 'watch stopped talking' among the
    // RECEIVED channel events; empty until one arrives.
    public static string LastWatchChannelEvent
    {
        get => Preferences.Get(LastWatchChannelEventKey, "");
        set => Preferences.Set(LastWatchChannelEventKey, value ?? "");
    }

    public static DateTime? LastWatchChannelEventAt
    {
        get => DateTime.TryParse(Preferences.Get(LastWatchChannelEventAtKey, ""),
            out var t) ? t : null;
        set
        {
            if (value is null) Preferences.Remove(LastWatchChannelEventAtKey);
            else Preferences.Set(LastWatchChannelEventAtKey, value.Value.ToString("o"));
        }
    }

    // ("not currently receiving. For how long?") —
    // per device, reset at session start:
    // the honest absence of file proof that THIS device's entry
    // reached the boat — a failed upload, a local hold, nothing
    // arriving since a swap or brief discontinuity. The "when"
    // reads LastWatchReportAt.
    public static bool WatchSyncOutstanding
    {
        get => Preferences.Get(WatchSyncOutstandingKey, false);
        set => Preferences.Set(WatchSyncOutstandingKey, value);
    }

    public static string WatchSyncOutstandingReason
    {
        get => Preferences.Get(WatchSyncOutstandingReasonKey, "");
        set => Preferences.Set(WatchSyncOutstandingReasonKey, value ?? "");
    }

    // The helm warning's "already fired" marker — a stint's
    // start as ticks, kept per device.
    public static long HelmWarningFiredStintTicks
    {
        // 0 means no stint has fired the warning yet.
        get => Preferences.Get(HelmWarningFiredStintKey, 0L);
        set => Preferences.Set(HelmWarningFiredStintKey, value);
    }

    // The boat's own photo — a local file path, set through a real
    // file picker. Empty until chosen.
    public static string BoatPhotoPath
    {
        get => BoatStore.Current.PhotoPath;
        // Stored untrimmed; null becomes "".
        set => BoatStore.Update(s => s.PhotoPath = value ?? "");
    }

    // The boat's Members directory social fields — profile URLs or
    // handles, any subset filled.
    public static string BoatInstagram
    {
        get => BoatStore.Current.Instagram;
        // Trimmed, with null stored as "", the same for each social field below.
        set => BoatStore.Update(s => s.Instagram = (value ?? "").Trim());
    }
    public static string BoatFacebook
    {
        get => BoatStore.Current.Facebook;
        set => BoatStore.Update(s => s.Facebook = (value ?? "").Trim());
    }
    public static string BoatTwitter
    {
        get => BoatStore.Current.Twitter;
        set => BoatStore.Update(s => s.Twitter = (value ?? "").Trim());
    }
    public static string BoatYouTube
    {
        get => BoatStore.Current.YouTube;
        set => BoatStore.Update(s => s.YouTube = (value ?? "").Trim());
    }
    public static string BoatWebsite
    {
        get => BoatStore.Current.Website;
        set => BoatStore.Update(s => s.Website = (value ?? "").Trim());
    }

    // WhatsApp's public group invite link (chat.whatsapp.com/ …) — the
    // boat's own community channel, opened in the WhatsApp app.
    public static string BoatWhatsAppGroupLink
    {
        get => BoatStore.Current.WhatsAppGroupLink;
        set => BoatStore.Update(s => s.WhatsAppGroupLink = (value ?? "").Trim());
    }

    // The device's display clock — this device's own local
    // preference, never synced (time zones differ per boat).
    // Default on (24-hour; a habit of the sport).
    public static bool Use24HourClock
    {
        get => Preferences.Get(Use24HourClockKey, true);
        set => Preferences.Set(Use24HourClockKey, value);
    }

    public static bool FollowDeviceTimeZone
    {
        get => Preferences.Get(FollowDeviceTimeZoneKey, false);
        set => Preferences.Set(FollowDeviceTimeZoneKey, value);
    }

    public static bool NotificationsEnabled
    {
        get => Preferences.Get(NotificationsEnabledKey, true);
        set
        {
            // "Was" is read with the same default as the getter, so setting an unset key to its
            // default reports no change. The tide setters treat that same case as a change.
            var was = Preferences.Get(NotificationsEnabledKey, true);
            Preferences.Set(NotificationsEnabledKey, value);
            if (was != value) PersonalBackupService.NoteChanged();
        }
    }

    public static bool PhoneAlarmsEnabled
    {
        get => Preferences.Get(PhoneAlarmsEnabledKey, false);
        set
        {
            // The default here is false, matching the getter, so a first write of false notes
            // nothing.
            var was = Preferences.Get(PhoneAlarmsEnabledKey, false);
            Preferences.Set(PhoneAlarmsEnabledKey, value);
            if (was != value) PersonalBackupService.NoteChanged();
        }
    }

    // Once tapped, the "Getting started" tile stops appearing on
    // this device — a settable tick like the checklist boxes.
    public static bool GettingStartedFinished
    {
        get => Preferences.Get(GettingStartedFinishedKey, false);
        set
        {
            // Only a real flip of the tick reports to the personal backup.
            var was = Preferences.Get(GettingStartedFinishedKey, false);
            Preferences.Set(GettingStartedFinishedKey, value);
            if (was != value) PersonalBackupService.NoteChanged();
        }
    }

    public static bool WindowsFirewallAskExplained
    {
        get => Preferences.Get(WindowsFirewallAskExplainedKey, false);
        set => Preferences.Set(WindowsFirewallAskExplainedKey, value);
    }

    public static bool GettingStartedHidden
    {
        get => Preferences.Get(GettingStartedHiddenKey, false);
        set
        {
            var was = Preferences.Get(GettingStartedHiddenKey, false);
            Preferences.Set(GettingStartedHiddenKey, value);
            if (was != value) PersonalBackupService.NoteChanged();
        }
    }

    public static bool GettingStartedLadderSeen
    {
        get => Preferences.Get(GettingStartedLadderSeenKey, false);
        set
        {
            var was = Preferences.Get(GettingStartedLadderSeenKey, false);
            Preferences.Set(GettingStartedLadderSeenKey, value);
            if (was != value) PersonalBackupService.NoteChanged();
        }
    }

    public static bool GettingStartedWatchGuideSeen
    {
        get => Preferences.Get(GettingStartedWatchGuideSeenKey, false);
        set
        {
            var was = Preferences.Get(GettingStartedWatchGuideSeenKey, false);
            Preferences.Set(GettingStartedWatchGuideSeenKey, value);
            if (was != value) PersonalBackupService.NoteChanged();
        }
    }

    // The open-this-box records — GettingStartedBox.VisitedSegment,
    // the field's own CSV discipline.
    public static string GettingStartedVisited
    {
        get => Preferences.Get(GettingStartedVisitedKey, "");
        set
        {
            var was = Preferences.Get(GettingStartedVisitedKey, "");
            Preferences.Set(GettingStartedVisitedKey, value ?? "");
            // The comparison uses the value as written, with null mapped to "", so setting null
            // over "" is not a change.
            if (was != (value ?? "")) PersonalBackupService.NoteChanged();
        }
    }

    // The ticks — same CSV form, same restraint on write frequency.
    public static string GettingStartedDone
    {
        get => Preferences.Get(GettingStartedDoneKey, "");
        set
        {
            var was = Preferences.Get(GettingStartedDoneKey, "");
            Preferences.Set(GettingStartedDoneKey, value ?? "");
            // A CSV string counts as changed only if it differs as a whole; reordering the same
            // keys counts as a change.
            if (was != (value ?? "")) PersonalBackupService.NoteChanged();
        }
    }

    public static string BackupFolderName
    {
        get => Preferences.Get(BackupFolderNameKey, "");
        set
        {
            var was = Preferences.Get(BackupFolderNameKey, "");
            Preferences.Set(BackupFolderNameKey, value ?? "");
            // Null is written and compared as "".
            if (was != (value ?? "")) PersonalBackupService.NoteChanged();
        }
    }

    // Device-local preference bank (Contract 9 section 26.10) — this
    // device's pool of club favourites for projected events, as JSON.
    public static string FavouriteClubsJson
    {
        get => Preferences.Get(FavouriteClubsKey, "");
        // Stored verbatim; nothing here checks that the text is JSON.
        set => Preferences.Set(FavouriteClubsKey, value ?? "");
    }

    public static bool UseFahrenheit
    {
        get => Preferences.Get(UseFahrenheitKey, false);
        set => Preferences.Set(UseFahrenheitKey, value);
    }

    public static bool UseFeet
    {
        get => Preferences.Get(UseFeetKey, false);
        set => Preferences.Set(UseFeetKey, value);
    }

    /// <summary>
    /// For example, 20 °C shows as 20 × 9 / 5 + 32 = 68 °F. The input is always Celsius.
    /// </summary>
    public static double CelsiusToDisplay(double c) =>
        UseFahrenheit ? c * 9.0 / 5.0 + 32.0 : c;

    /// <summary>
    /// This follows UseFahrenheit, so it pairs with CelsiusToDisplay only if both read the flag at
    /// the same time.
    /// </summary>
    public static string TemperatureUnitLabel => UseFahrenheit ? "°F" : "°C";

    /// <summary>
    /// The factor is 1 / 0.3048, so 10 m shows as 32.81 ft. The input is always metres.
    /// </summary>
    public static double MetresToDisplay(double m) =>
        UseFeet ? m * 3.280839895 : m;

    // For entry fields only: a typed display-unit value back into
    // metres for storage. Identity on metric devices.
    public static double DisplayToMetres(double v) =>
        UseFeet ? v / 3.280839895 : v;

    /// <summary>
    /// This follows UseFeet and must be read at the same moment as the converted value so the
    /// number and label agree.
    /// </summary>
    public static string LengthUnitLabel => UseFeet ? "ft" : "m";
}
