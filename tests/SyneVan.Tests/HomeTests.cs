namespace SyneVan.Tests;

/// <summary>Home (//home): each card from the data other pages store, through the start.</summary>
public class HomeTests
{
    /// <summary>A new phone at Home after the welcome.</summary>
    internal static Device Start(string? services = null) => new Device(services: services).Welcome("Anna");

    // What the screen shows, with the whole screen in the failure message.
    internal static void Sees(string text, string screen) => Assert.True(screen.Contains(text), $"not on screen: {text}\n{screen}");
    internal static void SeesMatch(string pattern, string screen) =>
        Assert.True(System.Text.RegularExpressions.Regex.IsMatch(screen, pattern), $"not on screen: /{pattern}/\n{screen}");

    internal static DateTime Minute(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
    static string Clock(DateTime t) => t.ToString("HH:mm");

    // The race, its crew and watch schedule, saved as Race details and Watch setup (the race and
    // crew areas' pages) store them: three 4-hour watches from the start, Anna and Ben first.
    internal static void SaveRace(DateTime gun, int apMinutes = 0)
    {
        var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
        var ben = new CrewMember { Name = "Ben" };
        var cat = new CrewMember { Name = "Cat" };
        FileManager.SaveAllKnownCrew(new[] { me, ben, cat });
        FileManager.SaveRaceCrew(new[] { me, ben, cat });
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = "Round the Island";
        config.RaceDate = gun.Date;
        config.StartTime = gun.TimeOfDay;
        config.StartPostponementMinutes = apMinutes;
        config.DurationHours = 12;
        config.ClassStarts = new() { new ClassStart { Class = "IRC 1", StartTime = gun.TimeOfDay, ApMinutes = apMinutes } };
        config.Reminders.Add(new ReminderRule { Kind = WatchEventKind.Custom, Enabled = true, IntervalHours = 2, CustomLabel = "Pump the bilge" });
        WatchSystemConfig.SaveToPreferences(config);
        var start = gun.AddMinutes(apMinutes);
        FileManager.SaveSchedule(new[]
        {
            new WatchShift { StartTime = start, EndTime = start.AddHours(4), AssignedCrew = { me, ben } },
            new WatchShift { StartTime = start.AddHours(4), EndTime = start.AddHours(8), AssignedCrew = { cat } },
            new WatchShift { StartTime = start.AddHours(8), EndTime = start.AddHours(12), AssignedCrew = { me, ben } },
        });
    }

    // Home reads its data when it appears: away and back, as a user returns to it.
    internal static string ReopenHome(Device phone)
    {
        phone.Send("go //settings");
        return phone.Send("go //home");
    }

    [Fact]
    public void WatchCardsShowWhoIsOnNowNextAndLaterAndOpenTheScheduleAlertsOrSetup()
    {
        using var phone = Start();
        Sees("Label #NowSubLabel \"No schedule yet\"", phone.Screen);
        Sees("(WatchSetupPage)", phone.Send("tap Set up watches"));
        phone.Send("tap OK");   // Watch setup with no race yet sends the user to the Race calendar
        phone.WaitFor("(RaceCalendarPage)");

        var gun = Minute(DateTime.Now).AddHours(-1);
        SaveRace(gun);
        var home = ReopenHome(phone);
        Sees("Label #NowHeaderLabel \"ON WATCH NOW\"", home);
        Sees("Label #NowCrewLabel \"Anna, Ben\"", home);
        Sees($"Label #NowHandoverTimeLabel \"{Clock(gun.AddHours(4))}\"", home);
        Sees($"Label #NextTimeLabel \"{Clock(gun.AddHours(4))}–{Clock(gun.AddHours(8))}\"", home);
        Sees("Label #NextCrewLabel \"Cat\"", home);
        Sees($"Label \"{Clock(gun.AddHours(8))}–{Clock(gun.AddHours(12))}\"", home);
        Assert.DoesNotContain("Set up watches", home);

        Sees("(SchedulePage)", phone.Send("tap NextCrewLabel"));
        phone.Send("go //home");
        Sees("(ScheduledAlertsPage)", phone.Send("tap Coming up"));
    }

    [Fact]
    public void YouCardCountsDownMyWatchWithItsRing()
    {
        using var phone = Start();
        // Not rounded down to the minute: that would start the race up to 59 s earlier, and the
        // countdown could read a minute less.
        SaveRace(DateTime.Now.AddHours(-1));
        var home = ReopenHome(phone);
        Sees("Label #YouHeaderLabel \"YOU ARE ON WATCH\"", home);
        Sees("Label #YouSubInline \"until your handover\"", home);
        SeesMatch("Label #YouCountdownLabel \"(2h 59m|3h 00m)\"", home);
        // One hour into a four-hour watch: the ring is a quarter full.
        var ring = phone.Host.Run(() => (RingProgressDrawable)((GraphicsView)Shell.Current.CurrentPage.FindByName("YouRingView")).Drawable);
        Assert.InRange(ring.Fraction!.Value, 0.24, 0.27);
    }

    [Fact]
    public void RaceCountdownRunsToTheGunWithThePostponementAndTheStartSequence()
    {
        using var phone = Start();
        var gun = Minute(DateTime.Now).AddHours(1);
        SaveRace(gun, apMinutes: 15);   // AP flown: the start goes back 15 minutes
        var home = ReopenHome(phone);
        Sees("Label #NowHeaderLabel \"RACE STARTS IN\"", home);
        SeesMatch("Label #NowCountdownLabel \"1h 1[45]m\"", home);
        Sees($"Label #NowStartSequenceLabel \"next {Clock(gun.AddMinutes(15))} · Our start · IRC 1\"", home);
        Sees($"Label #CondElapsedLabel \"Start {Clock(gun.AddMinutes(15))}\"", home);
        Sees("Label #NextCrewLabel \"Anna, Ben\"", home);
    }

    [Fact]
    public void ConditionsShowSunMoonRangeAndTheTideFromSavedTides()
    {
        using var phone = Start();
        Sees("Label #CondSunLabel \"needs location\"", phone.Screen);
        var now = DateTime.Now;
        var high = Minute(now.AddHours(4));
        // As the Tides page saves a fetched table (the tides area's page).
        FileManager.SaveTides(new[]
        {
            new TideEntry { Time = now.AddHours(-2.2), Kind = TideKind.Low, HeightM = 0.8 },
            new TideEntry { Time = high, Kind = TideKind.High, HeightM = 4.2 },
            new TideEntry { Time = now.AddHours(10.2), Kind = TideKind.Low, HeightM = 0.9 },
        });
        phone.Send("gps 50.76 -1.30");
        var home = ReopenHome(phone);
        SeesMatch("Label #CondSunLabel \"[↑↓] \\d\\d:\\d\\d\"", home);
        SeesMatch("Label #CondMoonLabel \"[↑↓] \\d\\d:\\d\\d\"", home);
        SeesMatch("GraphicsView #MoonPhaseView \"Moon phase: \\w", home);
        SeesMatch("GraphicsView #TidalRangeView \"Tidal range: .+, (building toward springs|easing toward neaps)\"", home);
        Sees($"Label #CondTideLabel \"HW {Clock(high)}\"", home);
        SeesMatch("GraphicsView #TideColumnView \"Tide flooding, \\d+ percent done\"", home);
        SeesMatch("Label #CondTideNowLabel \"Flooding ~[1-3]\\.\\d m\"", home);
    }

    [Fact]
    public void WeatherCardShowsTheForecastRefreshesItAndOpensTheModelsPage()
    {
        using var server = new Services();
        using var phone = Start(server.Url);
        phone.Send("gps 50.76 -1.30");
        ReopenHome(phone);   // with a position, Home fetches its first forecast
        var home = phone.WaitFor("WeatherLocationLabel");
        Sees("Label #WeatherLocationLabel \"For 50.76°N, 1.30°W (here)\"", home);
        SeesMatch("Label #WeatherNowLabel \"\\d+ kt \\w+ · -?\\d+°C · ", home);
        Sees("Label #WeatherModelLabel \"Best match\"", home);

        // Another model chosen under Settings ▸ Data sources (the settings area's page).
        AppSettings.WeatherModel = "ukmo_seamless";
        Sees("The cached forecast is still Best match — tap Refresh to fetch from UKMO.", ReopenHome(phone));
        phone.Send("tap Refresh");
        home = phone.WaitFor("Label #WeatherModelLabel \"UKMO\"");
        Sees("Label #WeatherModelLabel \"UKMO\"", home);
        Sees("updated just now", home);
        Assert.Equal("ukmo_seamless", FileManager.LoadWeather()!.Model);

        Sees("[opens] https://open-meteo.com/en/docs/ukmo-api", phone.Send("tap WeatherModelLabel"));
    }

    [Fact]
    public void EyeSpyListsTheNearestLightsOrSaysThereAreNone()
    {
        using var phone = Start();
        var home = phone.Send("gps 50.66 -1.59");   // off the Needles
        Sees("Label \"EYE SPY\"", home);
        Sees("Label \"Needles\"", home);
        Sees("Label \"Oc(2) WRG 20s\"", home);
        Assert.True(home.Contains("No bright planets up tonight.") || home.Contains("Label \"Planets tonight\""));
        home = phone.Send("gps 45.0 -30.0");        // mid-Atlantic
        Sees("No charted lights within 75 km.", home);
        Assert.DoesNotContain("Label \"Needles\"", home);
    }

    [Fact]
    public void RivalsCardGivesCorrectedGapsAndOpensTheScopeAndTheFleet()
    {
        using var phone = Start();
        SaveRace(Minute(DateTime.Now).AddHours(-1));
        // Our rating and the fleet, as Boat details and the Handicap page store them.
        AppSettings.OurBoatRatingType = HandicapType.IRC;
        AppSettings.OurBoatRating = 1.0;
        FileManager.SaveCompetitors(new[]
        {
            new Competitor { Name = "Jolie Brise", Type = HandicapType.IRC, Rating = 1.05, IsMain = true, MastHeightM = 18 },
            new Competitor { Name = "Slowcoach", Type = HandicapType.IRC, Rating = 0.95, IsMain = true },
            new Competitor { Name = "Bystander", Type = HandicapType.IRC, Rating = 1.0 },
        });
        var home = ReopenHome(phone);
        // One hour sailed: 1.05 corrects to 3 minutes more than us, 0.95 to 3 minutes less.
        SeesMatch("Label \"Should be 3 mins [0-9]+s ahead of us, [0-9]+ m at [0-9.]+ kts\"", home);
        SeesMatch("Label \"Should be 3 mins [0-9]+s behind us, [0-9]+ m at [0-9.]+ kts\"", home);
        Assert.DoesNotContain("Bystander", home);

        var scope = phone.Send("tap Jolie Brise");
        Sees("(BoatSightPage)", scope);
        Sees("Label #BoatNameHeading \"Jolie Brise\"", scope);
        SeesMatch("Label #HeadlineLabel \"Jolie Brise is approx. [0-9]+ m ahead of us", scope);
        phone.Send("back");
        Sees("(HandicapPage)", phone.Send("tap See fleet"));
    }

    [Fact]
    public void AChosenRivalBehindUsOpensTheScopeAtTheDistanceTheCardGives()
    {
        using var phone = Start();
        SaveRace(Minute(DateTime.Now).AddHours(-1));
        AppSettings.OurBoatRatingType = HandicapType.IRC;
        AppSettings.OurBoatRating = 1.0;
        FileManager.SaveCompetitors(new[] { new Competitor { Name = "Slowcoach", Type = HandicapType.IRC, Rating = 0.95, IsMain = true } });
        var home = ReopenHome(phone);
        var card = System.Text.RegularExpressions.Regex.Match(home, "Should be 3 mins [0-9]+s behind us, ([0-9]+ m) at [0-9.]+ kts");
        Assert.True(card.Success, home);
        // The Scope turns the same gap into the same distance at the same speed as the card.
        var scope = phone.Send("tap Slowcoach");
        Sees($"Label #HeadlineLabel \"Slowcoach is approx. {card.Groups[1].Value} behind us", scope);
    }

    [Fact]
    public void WithoutChosenRivalsTheCardOffersTheNearestOnTheBoardAndHidesOnceTheRaceEnds()
    {
        using var phone = Start();
        SaveRace(Minute(DateTime.Now).AddHours(-1));
        AppSettings.BoatName = "Syne";   // we're on the board under our boat's name
        AppSettings.OurBoatRatingType = HandicapType.IRC;
        AppSettings.OurBoatRating = 1.0;
        FileManager.SaveCompetitors(new[]
        {
            new Competitor { Name = "Far Away", Type = HandicapType.IRC, Rating = 1.30, MastHeightM = 20 },   // 18 minutes owed: further off
            new Competitor { Name = "Close By", Type = HandicapType.IRC, Rating = 1.02, MastHeightM = 16 },
        });
        var home = ReopenHome(phone);
        Sees("Label #NearestRivalNameLabel \"Close By\"", home);
        SeesMatch("Label #NearestRivalDetailLabel \"Should be 1 mins [0-9]+s ahead of us", home);
        var scope = phone.Send("tap ScopeRivalButton");
        Sees("Label #BoatNameHeading \"Close By\"", scope);
        phone.Send("back");

        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceEndedAt = DateTime.Now;   // as "End race" stores it (the race area's page)
        WatchSystemConfig.SaveToPreferences(config);
        Assert.DoesNotContain("RIVALS", ReopenHome(phone));
    }

    [Fact]
    public void SyncNowSendsTheScheduleToTheWatch()
    {
        using var phone = Start();
        SaveRace(Minute(DateTime.Now).AddHours(-1));
        ReopenHome(phone);
        phone.WaitFor("Button #WatchSyncNowButton \"Sync now\"\n");   // the save's own push done
        phone.Send("tap Sync now");
        var home = phone.WaitFor("Sent to the watch");
        SeesMatch("Label #WatchSyncNowStatusLabel \"Sent to the watch \\d\\d:\\d\\d — 3 shifts.\"", home);
        Sees("Label #DeviceStatusLabel \"You: Anna\"", home);
    }

    [Fact]
    public void LocationTrackingRunsWhileHomeShows()
    {
        using var phone = Start();
        Sees("Label #LocationStatusLabel \"Getting a fix…\"", phone.Screen);
        Sees("Label #LocationStatusLabel \"50.760°N, 1.300°W (live)\"", phone.Send("gps 50.76 -1.30 6 90"));
        Assert.Equal(50.76, WatchSystemConfig.LoadFromPreferences().LatitudeDeg, 3);   // the position the watch and tides use
        Assert.Equal(6, LocationService.SpeedKnots!.Value, 1);

        // Away from Home the listener stops: a fix then doesn't reach the app.
        phone.Send("go //settings");
        phone.Send("gps 51.00 -1.00");
        Assert.Equal(50.76, WatchSystemConfig.LoadFromPreferences().LatitudeDeg, 3);
        // Back on Home tracking starts again, from the device's last fix.
        Sees("Label #LocationStatusLabel \"51.000°N, 1.000°W (live)\"", phone.Send("go //home"));
    }
}
