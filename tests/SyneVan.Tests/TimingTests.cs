namespace SyneVan.Tests;

public class TimingTests
{
    /// <summary>A new user's device at Home.</summary>
    internal static Device Fresh(string? services = null) => new Device(services: services).Welcome("Anna");

    /// <summary>A race that started <paramref name="minutesAgo"/> minutes ago over 20 nm, and our boat
    /// (Zephyr, IRC 1.000), as Race details and Boat details (other areas' pages) store them.</summary>
    internal static void SaveRace(int minutesAgo = 60)
    {
        var gun = HomeTests.Minute(DateTime.Now).AddMinutes(-minutesAgo);
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = "Round the Island";
        config.RaceDate = gun.Date;
        config.StartTime = gun.TimeOfDay;
        config.DurationHours = 12;
        config.RaceDistanceNm = 20;
        WatchSystemConfig.SaveToPreferences(config);
        AppSettings.BoatName = "Zephyr";
        AppSettings.OurBoatRatingType = HandicapType.IRC;
        AppSettings.OurBoatRating = 1.000;
    }

    /// <summary>The practice fleet from the Boat Directory: six boats in the race, rated around ours.</summary>
    internal static void AddPracticeFleet(Device phone)
    {
        phone.Send("menu Boat Directory");
        phone.Send("tap PracticeFleetButton");
        phone.WaitFor("Practice fleet added");
        phone.Send("tap OK");
    }

    [Fact]
    public void HandicapLadderRanksTheFleetOnCorrectedTimeAndFiltersSortsAndTicksRivals()
    {
        using var phone = Fresh();
        SaveRace();
        AddPracticeFleet(phone);
        phone.Send("gps 50.37 -4.14 5.5 90");
        phone.Send("menu Handicap");
        Assert.Contains("Zephyr (us) is 4 of 7 on corrected time.", phone.Screen);
        // Sorted by rating, highest first: the higher-rated boats owe us time (+), the lower-rated we owe.
        var ladder = phone.Screen;
        Assert.True(ladder.IndexOf("SyneVan Red") < ladder.IndexOf("Zephyr (us)") && ladder.IndexOf("Zephyr (us)") < ladder.IndexOf("SyneVan Purple"));
        Assert.Matches("Label \"SyneVan Red\"\nLabel \"IRC 1.060\"\nLabel \"[0-9:]+\"\nLabel \"\\+0[34]:", ladder);
        Assert.Contains("finish 6.0 kt", ladder);

        phone.Send("pick ClassFilterPicker IRC Four");
        Assert.Contains("SyneVan Orange", phone.Screen);
        Assert.DoesNotContain("SyneVan Red", phone.Screen);
        phone.Send("pick ClassFilterPicker All classes");
        phone.Send("type SearchEntry blue");
        Assert.Contains("SyneVan Blue", phone.Screen);
        Assert.DoesNotContain("SyneVan Green", phone.Screen);
        phone.Send("type SearchEntry");
        phone.Send("pick SortPicker Boat A–Z");
        phone.Send("check ReverseCheck off");
        Assert.True(phone.Screen.IndexOf("SyneVan Blue") < phone.Screen.IndexOf("SyneVan Yellow"));

        phone.Send("check Home rival: SyneVan Red on");
        Assert.True(FileManager.LoadCompetitors().Single(c => c.Name == "SyneVan Red").IsMain);

        // Our own speed from the GPS instead of the finish speed.
        phone.Send("check UseFinishSpeedSwitch off");
        Assert.Contains("Label #SogLabel \"SOG 5.5 kt\"", phone.WaitFor("SOG 5.5 kt"));

        phone.Send("tap SyneVan Green");
        Assert.Contains("(BoatSightPage)", phone.Screen);
    }

    [Fact]
    public void MarkPingLogsARoundGivesCorrectedGapsAndAFinishRoundRanksTheFleet()
    {
        using var phone = Fresh();
        SaveRace();
        AddPracticeFleet(phone);
        phone.Send("go //handicap/markping");
        phone.Send("tap AddRoundButton");
        phone.Send("type NewRoundNameEntry Mark 1");
        phone.Send("tap Add");
        Assert.Contains("started", phone.Screen);
        Assert.Contains("0 of 7 logged", phone.Screen);
        phone.Send("tap SyneVan Red");
        phone.Send("tap Zephyr (us)");
        phone.Send("tap SyneVan Purple");
        Assert.Contains("3 of 7 logged", phone.Screen);
        // Rounding together, the higher-rated Red is behind on corrected time and the lower-rated Purple ahead.
        var standings = phone.Screen[phone.Screen.IndexOf("STANDINGS (VS US)")..];
        Assert.Matches("1\\. SyneVan Purple\"\nLabel \"−0[34]:[0-9]{2}\"\nLabel \"2\\. Zephyr \\(us\\)\"\nLabel \"3\\. SyneVan Red\"\nLabel \"\\+0[34]:", standings);
        var round = Assert.Single(FileManager.LoadMarkPings());
        Assert.Equal(2, round.Entries.Count);
        Assert.NotNull(round.OurTime);

        phone.Send("tap ▾");
        Assert.DoesNotContain("STANDINGS (VS US)", phone.Screen);
        phone.Send("tap Delete");
        phone.Send("tap Delete");
        Assert.Empty(FileManager.LoadMarkPings());
        Assert.Contains("No mark rounds logged yet", phone.Screen);
    }

    [Fact]
    public void FinishTimingOpensMarkPingOnAFinishRoundThatRanksTheFleet()
    {
        using var phone = Fresh();
        SaveRace();
        AddPracticeFleet(phone);
        phone.Send("menu Race");
        phone.Send("tap End race");
        phone.Send("tap End race and time the boats finishing");
        phone.WaitFor("(MarkPingPage)");
        Assert.Contains("Label \"Finish\"", phone.Screen);
        phone.Send("tap SyneVan Purple");
        phone.Send("tap Zephyr (us)");
        phone.Send("tap SyneVan Red");
        var results = phone.Screen[phone.Screen.IndexOf("RESULTS (CORRECTED TIME)")..];
        Assert.Matches("1\\. SyneVan Purple\"\nLabel \"[0-9:]+\"\nLabel \"2\\. Zephyr \\(us\\)\"\nLabel \"1:0[01]:[0-9]{2}\"\nLabel \"3\\. SyneVan Red\"", results);
        Assert.Equal("Finish", Assert.Single(FileManager.LoadMarkPings()).Name);
        Assert.NotNull(WatchSystemConfig.LoadFromPreferences().RaceEndedAt);
    }

    [Fact]
    public void HelmTrackerPutsCrewOnTheHelmTotalsTheirTimeAndTakesThemOff()
    {
        using var phone = Fresh();
        SaveRace();
        var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
        var ben = new CrewMember { Name = "Ben" };
        FileManager.SaveAllKnownCrew(new[] { me, ben });
        FileManager.SaveRaceCrew(new[] { me, ben });
        phone.Send("menu Race");
        phone.Send("tap Helm");
        phone.Send("tap ChangeHelmButton");
        phone.Send("tap Ben");
        Assert.Contains("Label #CurrentHelmLabel \"Ben\"", phone.Screen);
        Assert.Contains("On the helm 0 min (since", phone.Screen);
        phone.Send("tap ThresholdUpButton");
        Assert.Contains("Entry #ThresholdEntry \"125\"", phone.Screen);
        Assert.Equal(125, WatchSystemConfig.LoadFromPreferences().MaxHelmMinutes);
        Assert.Contains("Ben", phone.Send("alerts"));
        phone.Send("tap TakeOffButton");
        Assert.Contains("Nobody on the helm", phone.Screen);
        var stint = Assert.Single(FileManager.LoadHelmLog());
        Assert.Equal(ben.Id, stint.CrewId);
        Assert.NotNull(stint.EndedAt);
        // Its times are put right in the row's editor: its two time pickers show their numbers.
        var pickers = System.Text.RegularExpressions.Regex.Match(phone.Send("tap Edit"), "TimePicker [0-9:]+ (@\\d+)\nLabel \"To\"\nTimePicker [0-9:]+ (@\\d+)").Groups;
        phone.Send($"pick {pickers[1].Value} 10:00");
        phone.Send($"pick {pickers[2].Value} 10:45");
        Assert.Contains("Label \"10:00 – 10:45\"", phone.Send("tap Save"));
        Assert.Contains("Label \"45 min\"", phone.Screen);
        stint = Assert.Single(FileManager.LoadHelmLog());
        Assert.Equal((new TimeSpan(10, 0, 0), new TimeSpan(10, 45, 0)), (stint.StartedAt.TimeOfDay, stint.EndedAt!.Value.TimeOfDay));
        phone.Send("tap Delete");
        phone.Send("tap Remove");
        Assert.Empty(FileManager.LoadHelmLog());
    }

    [Fact]
    public void AHelmRowLeftInEditWhenThePageWasLeftStillLetsASyncedChangeShow()
    {
        using var phone = Fresh();
        SaveRace();
        var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
        var ben = new CrewMember { Name = "Ben" };
        FileManager.SaveAllKnownCrew(new[] { me, ben });
        FileManager.SaveRaceCrew(new[] { me, ben });
        phone.Send("menu Race");
        phone.Send("tap Helm");
        phone.Send("tap ChangeHelmButton");
        phone.Send("tap Ben");
        phone.Send("tap TakeOffButton");
        phone.Send("tap Edit");
        // Away to Home mid-edit and back to the helm log, which reloads.
        phone.Send("go //home");
        Assert.Contains("(HelmTrackerPage)", phone.Send("menu Race"));
        // Another phone's sync puts Anna on the helm, as a checklist sync stores it and tells the pages.
        var log = FileManager.LoadHelmLog();
        log.Add(new HelmStint { CrewId = me.Id, CrewName = "Anna", StartedAt = DateTime.Now });
        FileManager.SaveHelmLog(log);
        phone.Host.Run(() => ((Action)typeof(FileManager).Assembly.GetType("SyneVan.ChecklistSync")!.GetField("Changed", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!)());
        Assert.Contains("Label #CurrentHelmLabel \"Anna\"", phone.Send("wait 0.5"));
    }

    [Fact]
    public void GpsPingTimesAPassFromOurTrackAwayReturningArrived()
    {
        using var phone = Fresh();
        SaveRace();
        AddPracticeFleet(phone);
        phone.Send("go //handicap/gpsping");
        // A leg given no name is called "Leg"; a second one is added and deleted again.
        phone.Send("tap AddLegButton");
        phone.Send("type NewLegNameEntry");
        phone.Send("tap Add");
        Assert.Equal("Leg", Assert.Single(FileManager.LoadGpsPingLegs()).Name);
        phone.Send("tap AddLegButton");
        phone.Send("tap Add");
        Assert.Equal(2, FileManager.LoadGpsPingLegs().Count);
        phone.Send("tap Delete");
        phone.Send("tap Delete");
        Assert.Equal("Leg", Assert.Single(FileManager.LoadGpsPingLegs()).Name);

        // Red passes us here; we sail on 80 m, turn, and come back past the spot (fixes 10 s apart).
        phone.Send("gps 50.0 -4.0");
        phone.Send("tap SyneVan Red");
        Assert.Contains("1 of 6 pinged", phone.Screen);
        phone.Send("gps 50.00072 -4.0");
        phone.WaitFor("sailing away, now 80 m", 12);
        phone.Send("gps 50.00027 -4.0");
        phone.WaitFor("now 30 m", 12);
        phone.Send("gps 50.00009 -4.0");
        phone.WaitFor("closing on their spot", 12);
        phone.Send("gps 49.99973 -4.0");
        phone.WaitFor("1 timed", 12);
        Assert.Contains("back there", phone.Screen);
        var pass = FileManager.LoadGpsPingLegs().Single().Passes.Single();
        Assert.Equal(GpsPingPhase.Arrived, pass.Phase);
        var standings = phone.Screen[phone.Screen.IndexOf("STANDINGS (VS US)")..];
        Assert.Matches("1\\. Zephyr \\(us\\)\"\nLabel \"2\\. SyneVan Red\"\nLabel \"\\+0[0-9]:", standings);

        // Blue passes and is still out when the leg is ended by hand; Red's pass is then removed.
        phone.Send("tap SyneVan Blue");
        phone.Send("tap Force end (use readings so far)");
        phone.Send("tap SyneVan Red");
        phone.Send("tap Remove this pass");
        Assert.DoesNotContain(FileManager.LoadGpsPingLegs().Single().Passes, p => p.CompetitorId == pass.CompetitorId);
    }

    [Fact]
    public void LocationFromTheGpsShowsOnHomeAndIsKeptForTheWatchAndTides()
    {
        using var phone = Fresh();
        phone.Send("gps 50.37 -4.14 5.5 90");
        phone.WaitFor("50.370°N, 4.140°W");
        Assert.Contains("Label #LocationStatusLabel \"50.370°N, 4.140°W (live)\"", phone.Screen);
        var config = WatchSystemConfig.LoadFromPreferences();
        Assert.Equal((50.37, -4.14), (config.LatitudeDeg, config.LongitudeDeg));
        Assert.DoesNotContain("needs location", phone.Screen);
    }

    // ---- the rules these jobs rest on ----

    [Fact]
    public void CorrectedTimeIsTimeOnTimeForIrcAndTimeOnDistanceForPhrf()
    {
        // The standings read our boat from the boat's settings, which live on the device.
        using var phone = new Device();
        var hour = TimeSpan.FromHours(1);
        Assert.Equal(TimeSpan.FromMinutes(63), HandicapCalc.ComputeCorrected(HandicapType.IRC, 1.05, hour, 20));
        Assert.Equal(TimeSpan.FromSeconds(3300), HandicapCalc.ComputeCorrected(HandicapType.PHRF, 30, hour, 10));
        Assert.Equal(TimeSpan.Zero, HandicapCalc.ComputeCorrected(HandicapType.PHRF, 600, hour, 10));

        var gun = new DateTime(2026, 6, 1, 10, 0, 0);
        var fleet = new List<Competitor>
        {
            new() { Name = "Fast", Type = HandicapType.IRC, Rating = 1.10, InThisRace = true },
            new() { Name = "Slow", Type = HandicapType.IRC, Rating = 0.90, InThisRace = true },
        };
        var standings = HandicapCalc.Compute(fleet, gun, gun.AddHours(2), 20, "Us", HandicapType.IRC, 1.0, _ => gun);
        Assert.Equal(new[] { "Slow", "Us", "Fast" }, standings.Select(s => s.Name));
        Assert.True(standings.Single(s => s.Name == "Us").IsSelf);
        // Before the gun nobody has started, so there is nothing to rank.
        Assert.Empty(HandicapCalc.Compute(fleet, gun, gun.AddMinutes(-5), 20, "Us", HandicapType.IRC, 1.0, _ => gun));
    }

    [Fact]
    public void MarkPingGapIsTheirCorrectedTimeLessOursAndNoneForAPingBeforeTheStart()
    {
        var gun = new DateTime(2026, 6, 1, 10, 0, 0);
        var mark = gun.AddHours(1);
        // Both round at once: the 1.05 boat has 3 minutes more corrected time, so is behind (+).
        Assert.Equal(TimeSpan.FromMinutes(3), MarkPingCalc.DeltaVsUs(HandicapType.IRC, 1.0, gun, mark, HandicapType.IRC, 1.05, gun, mark));
        // Rounding 4 minutes ahead of us on the same rating puts them 4 minutes ahead (−).
        Assert.Equal(TimeSpan.FromMinutes(-4), MarkPingCalc.DeltaVsUs(HandicapType.IRC, 1.0, gun, mark, HandicapType.IRC, 1.0, gun, mark.AddMinutes(-4)));
        Assert.Null(MarkPingCalc.DeltaVsUs(HandicapType.IRC, 1.0, gun, mark, HandicapType.IRC, 1.0, mark.AddMinutes(1), mark));
    }

    [Fact]
    public void SharedTimingSendsTheNewestRoundsOnceThereAreMoreThanItCarries()
    {
        var gun = new DateTime(2026, 6, 1, 10, 0, 0);
        var rounds = Enumerable.Range(1, 21).Select(i => new MarkPingRound { Name = "Mark " + i, CreatedAt = gun.AddMinutes(i), OurTime = gun.AddMinutes(i) }).ToList();
        var build = typeof(FileManager).Assembly.GetType("SyneVan.SharedTiming")!.GetMethod("Build", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var sent = System.Text.Json.JsonDocument.Parse((string)build.Invoke(null, new object[] { rounds, 1L })!)
            .RootElement.GetProperty("rounds").EnumerateArray().Select(r => r.GetProperty("name").GetString()).ToList();
        // Twenty go, oldest first: the round just timed is among them, the oldest is left behind.
        Assert.Equal(Enumerable.Range(2, 20).Select(i => "Mark " + i), sent);
    }

    [Fact]
    public void GpsPassIgnoresImplausibleJumpsAndTurnsBackOutWhenItNeverReachedThePing()
    {
        var t = new DateTime(2026, 6, 1, 10, 0, 0);
        const double m = 1 / 111_195.0;   // degrees of latitude per metre
        var pass = new GpsPingPass { PingLat = 50, PingLon = -4, PingedAt = t };
        void Fix(double northM, int s) => GpsPingCalc.UpdateWithFix(pass, 50 + northM * m, -4, t.AddSeconds(s));

        Fix(200, 10);
        Fix(2000, 20);                        // 1.8 km in 10 s: bad GPS, dropped
        Assert.Equal(200, pass.LastDistanceM!.Value, 0);
        Fix(150, 30);                         // one reading closer is not yet a turn
        Assert.Equal(GpsPingPhase.Away, pass.Phase);
        Fix(120, 40);
        Assert.Equal(GpsPingPhase.Returning, pass.Phase);
        Fix(100, 50);                         // closest 100 m, outside the 30 m ring
        Fix(150, 60);
        Fix(180, 70);                         // heading out again: a new run, not an arrival
        Assert.Equal(GpsPingPhase.Away, pass.Phase);
        Assert.False(pass.IsResolved);
        Assert.False(GpsPingCalc.TryForceResolve(pass));   // an Away pass is never forced to arrive
    }
}
