/*
 * These xUnit tests drive the app through a Device whose Send takes a text command and returns a
 * text rendering of the resulting page. Each test then checks that rendering and what FileManager
 * and WatchSystemConfig stored. Race builds the usual setup: Welcome creates the skipper, NameRace
 * fills Race details from Gun, and AddCrew writes the other crew straight to storage. Generate
 * then walks Watch Setup, and the caller must still tap OK. Order matters: a race must exist
 * before Watch Setup offers anything, and several pages save only when left, so tests navigate
 * away before loading what was stored. The last few tests call WatchScheduler directly with fixed
 * dates instead of going through pages.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace SyneVan.Tests;

public class WatchTests
{
    /// <summary>
    /// Crew names added after the skipper, taken from the front. AddCrew(6) therefore adds Ben,
    /// Cara, Dan, Eve and Finn, and the tests refer to these people by name.
    /// </summary>
    static readonly string[] Names = ["Ben", "Cara", "Dan", "Eve", "Finn", "Gil", "Hal"];
    /// <summary>The race's gun: the last hour but one, so the first shift is on now and the rest are to come.</summary>
    internal static readonly DateTime Gun = DateTime.Today.AddHours(DateTime.Now.Hour - 1);
    /// <summary>
    /// Builds the label the schedule list shows for a shift, from offsets in hours after Gun. At
    /// 14:20, Gun is 13:00, so Hours(0, 3) gives "13:00–16:00" and Hours(12, 15) gives
    /// "01:00–04:00", which wraps past midnight.
    /// </summary>
    static string Hours(int from, int to) => $"{Gun.AddHours(from):HH:mm}–{Gun.AddHours(to):HH:mm}";

    /// <summary>A new skipper with a race made on Race details and <paramref name="crew"/> race crew
    /// (herself included). The others are saved as race crew with the app's FileManager: the crew
    /// directory and Race crew pages are the crew area's (the directory needs a phone contact).</summary>
    static Device Race(int crew = 6)
    {
        // Anna counts as one of the crew, so AddCrew below only adds crew - 1 others.
        var phone = new Device().Welcome("Anna");
        // The race must be saved before crew and Watch Setup are used; without one, Watch Setup
        // answers "No race yet".
        NameRace(phone);
        AddCrew(crew);
        return phone;
    }

    /// <summary>Race details: Fastnet, an offshore passage, from <see cref="Gun"/>.</summary>
    internal static void NameRace(Device phone)
    {
        phone.Send("go //racedetails");
        phone.Send("type RaceNameEntry Fastnet");
        phone.Send("pick CoursePicker Offshore Passage");
        // The date and time pickers take Gun's day and hour separately, so the race starts on the
        // hour an hour before now.
        phone.Send("pick RaceDatePicker " + Gun.ToString("yyyy-MM-dd"));
        phone.Send("pick StartTimePicker " + Gun.ToString("HH:mm"));
        phone.Send("tap Save");
        phone.Send("tap OK");
    }

    static void AddCrew(int crew)
    {
        // Whoever is already in the directory is kept, and the new names are appended. Calling
        // this twice adds a second set of new CrewMember entries with the same names.
        var all = FileManager.LoadAllKnownCrew();
        // Take(crew - 1) adds nobody when crew is 1, and also when crew is zero or negative.
        all.AddRange(Names.Take(crew - 1).Select(n => new CrewMember { Name = n }));
        FileManager.SaveAllKnownCrew(all);
        // The race crew becomes the whole directory, not just the names added here.
        FileManager.SaveRaceCrew(all);
    }

    /// <summary>Watch Setup: choose <paramref name="system"/> in the picker, then Generate.</summary>
    internal static string Generate(Device phone, string system = "3x6")
    {
        phone.Send("menu Watch Setup");
        phone.Send("tap ChangeSystemButton");
        phone.Send("tap " + system);
        phone.Send("tap Choose this system");
        var said = phone.Send("tap GenerateButton");
        // Generate may first raise a warning that needs "Generate anyway". The returned text is
        // the reply after confirming, or the first reply when no warning came, such as a refusal.
        if (said.Contains("Generate anyway")) said = phone.Send("tap Generate anyway");
        return said;
    }

    [Fact]
    public void WatchSetupShowsTheChosenSystemsFactsAndGeneratesTheSchedule()
    {
        using var phone = Race(crew: 1);
        // Empties the race crew, Anna included, so Generate must refuse.
        FileManager.SaveRaceCrew([]);
        Assert.Contains("Select race crew first.", Generate(phone));   // no crew: refused, nothing saved
        Assert.Empty(FileManager.LoadSchedule());
        // Dismisses the refusal before leaving the page.
        phone.Send("tap OK");
        phone.Send("go //home");
        // Refills the race crew: the directory plus Ben to Finn.
        AddCrew(6);
        phone.Send("menu Watch Setup");
        phone.Send("tap ChangeSystemButton");
        phone.Send("tap 3x6");
        var setup = phone.Send("tap Choose this system");
        Assert.Contains("Label #SystemHoursLabel \"3h on / 6h off\"", setup);
        Assert.Contains("Label #SystemSleepPercentLabel \"62% sleep\"", setup);
        phone.Send("pick SkipperPicker Ben");
        phone.Send("tap GenerateButton");
        // The race runs 24h by default, as the extend test's 24 + 6 = 30h shows, and 3h shifts
        // give 24 / 3 = 8 shifts.
        Assert.Contains("8 shifts created. Handover alerts armed.", phone.Send("tap Generate anyway"));
        Assert.Contains("(WatchChartPage)", phone.Send("tap OK"));
        Assert.Equal(8, FileManager.LoadSchedule().Count);
        var config = WatchSystemConfig.LoadFromPreferences();
        Assert.Equal("3x6", config.SelectedSystemCode);
        // The skipper is stored as an Id, so it is turned back into a name through the race crew.
        Assert.Equal("Ben", FileManager.LoadRaceCrew().Single(c => c.Id == config.SkipperId).Name);
    }

    /// <summary>The @N of <paramref name="name"/>'s tick in the specialists' role column <paramref name="role"/> (1 Watch Leader, 2 Bow).</summary>
    static string Tick(string page, string name, int role) =>
        Regex.Match(page, $"Label \"{name}\"\nCheckBox [^\n]*(@\\d+)\nCheckBox [^\n]*(@\\d+)").Groups[role].Value;

    /// <summary>Marks <paramref name="name"/> away or back with the app's FileManager (availability is the crew area's page).</summary>
    static void SetAvailable(string name, bool available)
    {
        // Single throws if the name is missing or shared, so the name must be unique in the race
        // crew.
        var crew = FileManager.LoadRaceCrew();
        crew.Single(c => c.Name == name).IsAvailable = available;
        FileManager.SaveRaceCrew(crew);
    }

    [Fact]
    public void SpecialistTicksAreSavedAndComeBackAfterSickness()
    {
        using var phone = Race();
        var page = phone.Send("menu Watch Setup");
        phone.Send($"check {Tick(page, "Ben", 1)} on");
        // The reply after the second tick shows the Watch Leader count as 1, so ticking Bow did
        // not change the lead count.
        Assert.Contains("Label \"LEAD\n1\"", phone.Send($"check {Tick(page, "Cara", 2)} on"));
        phone.Send("go //home");   // leaving the page saves the ticks
        var crew = FileManager.LoadRaceCrew();
        Guid ben = crew.Single(c => c.Name == "Ben").Id, cara = crew.Single(c => c.Name == "Cara").Id;
        Assert.Equal([ben], WatchSystemConfig.LoadFromPreferences().RaceSpecialistIds["Watch Leader"]);
        Assert.Equal([cara], WatchSystemConfig.LoadFromPreferences().RaceSpecialistIds["Bow"]);
        SetAvailable("Ben", false);
        // An unavailable crew member's tick shows off and disabled, whatever was saved before.
        Assert.Contains("Label \"Ben\"\nCheckBox off (disabled)", phone.Send("menu Watch Setup"));
        phone.Send("go //home");
        // Leaving the page with the only leader away removes the Watch Leader key altogether
        // rather than saving an empty list.
        Assert.False(WatchSystemConfig.LoadFromPreferences().RaceSpecialistIds.ContainsKey("Watch Leader"));
        SetAvailable("Ben", true);
        // Once Ben is back, his lead tick is restored from what was remembered while he was away.
        Assert.Contains("Label \"Ben\"\nCheckBox on @", phone.Send("menu Watch Setup"));   // his lead tick again
        phone.Send("go //home");
        var config = WatchSystemConfig.LoadFromPreferences();
        Assert.Equal([ben], config.RaceSpecialistIds["Watch Leader"]);
        // The remembered role is cleared once it has been restored, so nothing is left over.
        Assert.Empty(config.SickCrewRoleMemory);
    }

    [Fact]
    public void BoatWideRemindersSwitchedOnAreArmedAndSwitchedOffAreNot()
    {
        using var phone = Race();
        Generate(phone);
        phone.Send("tap OK");
        // Finds the Hydration row, whose switch is off with an interval entry of "2". Group 1 is
        // the switch's @N and group 2 the entry's.
        var row = Regex.Match(phone.Send("menu Watch Setup"), "Label \"Hydration\"\nSwitch off (@\\d+)\nEntry \"2\" (@\\d+)");
        phone.Send($"check {row.Groups[1].Value} on");
        phone.Send($"type {row.Groups[2].Value} 3");
        phone.Send("go //schedule");   // leaving the page saves and re-arms
        var alerts = phone.Send("tap ScheduledAlertsButton");
        // At least one reminder is now armed, whatever the exact count.
        Assert.Matches(@"handovers, [1-9]\d* reminders", alerts);
        Assert.Contains("Label \"Water reminder\"\nLabel \"Boat-wide — set on Watch Setup\"", alerts);
        var hydration = WatchSystemConfig.LoadFromPreferences().Reminders.Single(r => r.Kind == WatchEventKind.Hydration);
        Assert.Equal((true, 3), (hydration.Enabled, hydration.IntervalHours));
        phone.Send("menu Watch Setup");
        // Reuses the @N captured on the first visit, so this relies on the same numbering when the
        // page is shown again.
        phone.Send($"check {row.Groups[1].Value} off");
        phone.Send("go //schedule");
        Assert.Contains("handovers, 0 reminders", phone.Send("tap ScheduledAlertsButton"));
    }

    [Fact]
    public void ScheduleListsShiftsByDaySwapsOneShiftAndExtendsTheRace()
    {
        using var phone = Race();
        Generate(phone);
        phone.Send("tap OK");
        var list = phone.Send("go //schedule");
        // The day header is Gun's date in capitals, for example "MONDAY 1 JUN".
        Assert.Contains($"Label \"{Gun.ToString("dddd d MMM").ToUpperInvariant()}\"", list);
        // Gun is an hour ago, so the first 3h shift is under way and marked NOW.
        Assert.Contains($"Label \"{Hours(0, 3)}\"\n  Label \"Anna, Dan\"\n  Label \"NOW\"", list);
        Assert.Contains($"Label \"{Hours(12, 15)}\"\n  Label \"Ben, Eve\"", list);
        // Opens the 12–15h shift, chooses Ben to be replaced and Cara to replace him, then limits
        // the swap to this shift.
        phone.Send("tap " + Hours(12, 15));
        phone.Send("tap Ben");
        phone.Send("tap Cara");
        var swapped = phone.Send("tap This shift only");
        Assert.Contains($"Label \"{Hours(12, 15)}\"\n  Label \"Cara, Eve\"", swapped);
        Assert.Contains($"Label \"{Hours(3, 6)}\"\n  Label \"Ben, Eve\"", swapped);   // the other shifts keep Ben
        phone.Send("type ExtendHoursEntry 6");
        // 24h default plus the 6 typed hours gives a 30h race.
        Assert.Contains("Race length: 30h", phone.Send("tap ExtendRaceButton"));
    }

    [Fact]
    public void WatchChartHasACrewColumnPerPersonAndARowPerHour()
    {
        using var phone = Race();
        Generate(phone);
        Assert.Contains("(WatchChartPage)", phone.Send("tap OK"));
        // The chart's data is read inside Host.Run from the private names and rows fields of the
        // drawable, found by reflection on the top page's only GraphicsView. Renaming those fields
        // breaks this test.
        var (names, rows) = phone.Host.Run(() =>
        {
            var page = phone.Host.Window.Page!.Navigation.NavigationStack.Last()!;
            var view = page.GetVisualTreeDescendants().OfType<GraphicsView>().Single();
            T Field<T>(string name) => (T)typeof(WatchChartDrawable).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(view.Drawable)!;
            return (Field<List<string>>("names"), Field<List<WatchChart.ChartRow>>("rows"));
        });
        // Order() sorts the names, so the column order the chart uses does not matter.
        Assert.Equal(["Anna", "Ben", "Cara", "Dan", "Eve", "Finn"], names.Order());
        // One row per hour of the 24h race.
        Assert.Equal(24, rows.Count);
        // Six crew in the three watches of 3x6 gives two people on deck every hour.
        Assert.All(rows, r => Assert.Equal(2, r.OnWatchCount));
        Assert.Contains("Start", rows[0].Event);
    }

    [Fact]
    public void PickerTourPreviewAndMyPatterns()
    {
        using var phone = Race(4);
        phone.Send("menu Watch Setup");
        phone.Send("tap ChangeSystemButton");
        // The tour starts on 4x4, and Next moves to 4x4 Dog, which Select makes the chosen system.
        Assert.Contains("Label #CodeLabel \"4x4\"", phone.Send("tap TourLink"));
        Assert.Contains("Label #CodeLabel \"4x4 Dog\"", phone.Send("tap NextButton"));
        Assert.Contains("Label #SystemDetailsHeader \"4x4 Dog\"", phone.Send("tap SelectButton"));
        phone.Send("tap ChangeSystemButton");
        phone.Send("tap 3x6");
        Assert.Contains("GraphicsView #chartView", phone.Send("tap Preview as a chart"));
        // Group 1 captures the path of the shared image file, which is then read back from disk.
        var shared = Regex.Match(phone.Send("tap Share image"), @"\[share file\] Dummy watch chart (.+\.png)");
        var png = File.ReadAllBytes(shared.Groups[1].Value);
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }, png[..16]);   // PNG, then IHDR
        phone.Send("back");
        phone.Send("tap Manage my patterns");
        phone.Send("tap AddPatternButton");
        phone.Send("type NewCodeEntry Custom 5-7");
        phone.Send("type NewOnHoursEntry 5");
        var form = phone.Send("type NewOffHoursEntry 7");
        Assert.Contains("CheckBox #NewNightModeCheck off (disabled)", form);   // 7 is no multiple of 5
        phone.Send("type NewSummaryEntry Long days");
        var list = phone.Send("tap Save");
        Assert.Contains("Label \"by Anna\"", list);
        // Compared case-insensitively, so the stored code may differ in letter case from what was
        // typed.
        Assert.Contains("Custom 5-7", FileManager.LoadCustomSystems().Single().Code, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("(EditPatternPage)", phone.Send("tap Edit"));
        phone.Send("type OnHoursEntry 0");
        var refused = phone.Send("tap Save");
        // A zero ON hours is refused on Save, with the message shown on the page.
        Assert.Contains("Label #ValidationMessage \"ON and OFF hours must both be greater than zero.\"", refused);
        phone.Send("type OnHoursEntry 6");
        phone.Send("type OffHoursEntry 12");
        phone.Send("tap Save");
        Assert.Equal((6, 12), FileManager.LoadCustomSystems().Select(d => (d.OnHours, d.OffHours)).Single());
        // The first Delete asks and the second confirms, leaving no custom systems.
        phone.Send("tap Delete");
        phone.Send("tap Delete");
        Assert.Empty(FileManager.LoadCustomSystems());
    }

    [Fact]
    public void ARenamedPatternIsListedOnceUnderItsNewName()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //settings/settingswatch");
        phone.Send("tap Manage my patterns");
        phone.Send("tap AddPatternButton");
        phone.Send("type NewCodeEntry Kestrel 3-9");
        phone.Send("type NewOnHoursEntry 3");
        phone.Send("type NewOffHoursEntry 9");
        phone.Send("tap Save");
        phone.Send("tap Edit");
        // Changes the code of the pattern just saved. The list must then show only the new name
        // and not keep the old one alongside.
        phone.Send("type CodeEntry Kestrel 3-6");
        var list = phone.Send("tap Save");
        Assert.Contains("Label \"Kestrel 3-6\"", list);
        Assert.DoesNotContain("Kestrel 3-9", list);
        phone.Send("tap Delete");
        phone.Send("tap Delete");
        Assert.Empty(FileManager.LoadAllListedCustomSystems());
    }

    [Fact]
    public void WatchSettingsKeepNightHoursAndSpecialistRoles()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //settings/settingswatch");
        // The night runs from 20 to 7, wrapping past midnight, and both hours are kept as typed.
        phone.Send("type NightStartEntry 20");
        phone.Send("type NightEndEntry 7");
        phone.Send("tap AddRoleButton");
        phone.Send("type NewRoleEntry Sewer");
        Assert.Contains("Label \"Sewer\"", phone.Send("tap Add"));
        // Going back is what saves these settings.
        phone.Send("back");
        var config = WatchSystemConfig.LoadFromPreferences();
        Assert.Equal((20, 7), (config.NightStartHour, config.NightEndHour));
        var page = phone.Send("go //settings/settingswatch");
        Assert.Contains("Entry #NightStartEntry \"20\"", page);
        // Watch Leader heads the role list, so its ▲ button is disabled.
        Assert.Contains("Label \"Watch Leader\"\nButton \"▲\" (disabled)", page);
        // The first ▼ belongs to Watch Leader, so tapping it moves Bow to the top.
        var moved = phone.Send("tap ▼");
        Assert.Contains("Label \"Bow\"\nButton \"▲\" (disabled)", moved);
    }

    [Fact]
    public void ScheduledAlertsListTheArmedHandoversAndOpenTheirSource()
    {
        using var phone = Race();
        Generate(phone, "2x4 Rolling");
        phone.Send("tap OK");
        phone.Send("go //schedule");
        var page = phone.Send("tap ScheduledAlertsButton");
        // Parses the handover count from the summary. No reminders are armed because none were
        // switched on.
        var handovers = int.Parse(Regex.Match(page, @"(\d+) handovers, 0 reminders").Groups[1].Value);
        Assert.True(handovers > 1);
        // Handover alerts are shown with a 12-minute lead.
        Assert.Contains("You're on watch in 12 min", page);
        var alerts = phone.Send("alerts");
        // The device's own alert list holds as many entries as the page reports.
        Assert.Contains($"[alerts] {handovers} scheduled:", alerts);
        Assert.Contains("(fenlazo_handovers)", alerts);
        Assert.Contains("(CrewRemindersPage)", phone.Send("tap HANDOVER"));   // a handover opens my own reminders
    }

    [Fact]
    public void DeliveryBuildsARollingScheduleAndShowsTheChart()
    {
        using var phone = Race();
        phone.Send("go //schedule");
        var page = phone.Send("tap GenerateDeliveryButton");
        foreach (var name in new[] { "Ben", "Cara" })   // they sail home another way
            phone.Send($"check {Regex.Match(page, $"CheckBox on (@\\d+)\nLabel \"{name}\"").Groups[1].Value} off");
        phone.Send("type HoursEntry 12");
        phone.Send("pick StintPicker 3 hours");
        // Six crew minus Ben and Cara leaves 4 for the delivery.
        Assert.Contains("12h of rolling 2-up, 3h watches for 4 crew", phone.Send("tap Generate delivery schedule"));
        Assert.Contains("(WatchChartPage)", phone.Send("tap OK"));
        var schedule = FileManager.LoadSchedule();
        Assert.True(WatchSystemConfig.LoadFromPreferences().IsDeliverySchedule);
        // The shifts span exactly the 12 hours typed, from the first start to the last end.
        Assert.Equal(12, (schedule.Max(s => s.EndTime) - schedule.Min(s => s.StartTime)).TotalHours);
        // Rolling 2-up puts two people on every shift.
        Assert.All(schedule, s => Assert.Equal(2, s.AssignedCrewIds.Count));
        var away = FileManager.LoadRaceCrew().Where(c => c.Name is "Ben" or "Cara").Select(c => c.Id).ToList();
        Assert.DoesNotContain(schedule, s => s.AssignedCrewIds.Intersect(away).Any());
    }

    [Fact]
    public void RebalanceTakesAnUnavailableCrewMemberOffTheComingWatches()
    {
        using var phone = Race();
        Generate(phone);
        phone.Send("tap OK");
        // Ben is marked away with the app's FileManager (availability is the crew area's page),
        // then the rebalance runs as the seasick log's Rebalance button runs it.
        var crew = FileManager.LoadRaceCrew();
        crew.Single(c => c.Name == "Ben").IsAvailable = false;
        FileManager.SaveRaceCrew(crew);
        // The rebalance runs inside Host.Run and its task is waited on synchronously.
        var result = phone.Host.Run(() => WatchRebalance.ApplyAsync(WatchRebalance.Now())).GetAwaiter().GetResult();
        Assert.True(result.ChangedShifts > 0);
        var list = phone.Send("go //schedule");
        var ben = crew.Single(c => c.Name == "Ben").Id;
        // Only shifts starting after now are checked, so a shift already under way may still list
        // Ben.
        Assert.DoesNotContain(FileManager.LoadSchedule(), s => s.StartTime > DateTime.Now && s.AssignedCrewIds.Contains(ben));
    }

    [Fact]
    public void SmartwatchGetsThePushesHalvedWhenTooLargeAndReportsBack()
    {
        using var phone = Race();
        var guide = phone.Send("menu Choose a Smartwatch");
        Assert.Contains("quatix 8", guide);
        Assert.Contains("[opens] https://www.garmin.com/en-GB/p/", phone.Send("tap Buy from Garmin"));
        Generate(phone, "2x4 Rolling");
        phone.Send("tap OK");
        // Waits for the watch's receipt line. It captures the number of shifts sent and the
        // payload size in characters.
        var got = Regex.Match(phone.WaitFor("[watch] received"), @"received (\d+) shifts, 6 crew, \d+ events, boat "".*"", race ""Fastnet"" \((\d+) characters");
        Assert.True(got.Success);
        int shifts = int.Parse(got.Groups[1].Value), size = int.Parse(got.Groups[2].Value);
        // The first payload must hold at least 16 shifts.
        Assert.True(shifts >= 16);
        // Setting the limit one character below the last payload makes the same payload too large.
        phone.Send($"watch limit {size - 1}");   // the same payload again is now too large: sent again with half the shifts
        phone.Send("go //schedule");
        // The count is halved with integer division, so 17 shifts would be resent as 8.
        var halved = phone.WaitFor($"[watch] received {shifts / 2} shifts");
        Assert.Contains($"refused a payload of {size} characters: TOO_LARGE", halved);
        // A battery report from the watch is applied and later shown on the crew data page.
        Assert.Contains("→ applied", phone.Send("watch battery 80"));
        phone.Send("menu Crew");
        Assert.Contains("Watch battery: 80%", phone.Send("tap Your data, and this device's watch pairing"));
        // An end-race message from the watch stores when the race ended.
        Assert.Contains("→ applied", phone.Send("watch endRace"));
        Assert.NotNull(WatchSystemConfig.LoadFromPreferences().RaceEndedAt);
    }

    [Fact]
    public void FewerCrewThanTheSystemsWatchesRunFewerWatchesWithAWarning()
    {
        var system = new WatchSystemDefinition { Code = "3x6", OnHours = 3, OffHours = 6 };
        // Three crew per rotation needs more than two people, so the rules drop to two watches and
        // carry one warning.
        var rules = WatchScheduler.ResolveRules(system, new WatchSystemConfig(), 2);
        Assert.Equal(2, rules.NumWatches);
        Assert.Contains("Only 2 crew available", Assert.Single(rules.Warnings));
        // With six crew the same system keeps its three watches.
        Assert.Equal(3, WatchScheduler.ResolveRules(system, new WatchSystemConfig(), 6).NumWatches);
        var two = new List<CrewMember> { new() { Name = "Anna" }, new() { Name = "Ben" } };
        var schedule = WatchScheduler.GenerateSchedule(two, TimeSpan.FromHours(3), new DateTime(2026, 6, 1, 12, 0, 0), 12, 3);
        // With only two crew, every generated shift has exactly one person assigned.
        Assert.All(schedule, s => Assert.Single(s.AssignedCrew));   // never an empty watch
    }

    [Fact]
    public void NightModesShortenNightWatchesAndDogWatchesSplitTheEvening()
    {
        var crew = Names.Take(4).Select(n => new CrewMember { Name = n }).ToList();
        var start = new DateTime(2026, 6, 1, 12, 0, 0);
        // With no night mode, every shift keeps the 4h length.
        var plain = WatchScheduler.GenerateSchedule(crew, TimeSpan.FromHours(4), start, 24, 2);
        Assert.All(plain, s => Assert.Equal(4, (s.EndTime - s.StartTime).TotalHours));

        var shortened = WatchScheduler.GenerateSchedule(crew, TimeSpan.FromHours(4), start, 24, 2, nightMode: NightWatchMode.ShortenBoth);
        // With ShortenBoth, shifts starting from 18:00 up to 06:00 last 3h.
        Assert.All(shortened.Where(s => s.StartTime.Hour is >= 18 or < 6), s => Assert.Equal(3, (s.EndTime - s.StartTime).TotalHours));
        // Day shifts stay 4h, except the last one, which is cut off at the race's end.
        Assert.All(shortened.Where(s => s.StartTime.Hour is >= 6 and < 18 && s.EndTime < start.AddHours(24)), s => Assert.Equal(4, (s.EndTime - s.StartTime).TotalHours));

        var dog = WatchScheduler.GenerateSchedule(crew, TimeSpan.FromHours(4), start, 48, 2, nightMode: NightWatchMode.DogWatches);
        // Dog watches are the only 2h shifts. The 48h run covers two evenings, each split in two.
        var dogs = dog.Where(s => (s.EndTime - s.StartTime).TotalHours == 2).ToList();
        Assert.Equal(4, dogs.Count);   // two a night, two nights
        // the odd number of watches a day moves the rotation on: day two's noon watch is the other watch
        Assert.NotEqual(dog.First(s => s.StartTime == start).AssignedCrew[0].Id, dog.First(s => s.StartTime == start.AddDays(1)).AssignedCrew[0].Id);
    }

    [Fact]
    public void AChangeoverRunsTheSecondSystemFromItsHour()
    {
        using var phone = Race();
        phone.Send("menu Watch Setup");
        // The reply already holds the changeover row, whose Change button is matched below.
        var page = phone.Send("check SecondSystemSwitch on");
        // The switch-over's own Change comes after the system's Change: reached by its @N.
        phone.Send("tap " + Regex.Match(page, "Button \"Change\" (@\\d+)").Groups[1].Value);
        phone.Send("tap 3x6");
        page = phone.Send("tap Choose this system");
        // The changeover row shows the chosen system's code in capitals with its hours.
        Assert.Contains("Label \"3X6 · 3h on / 6h off\"", page);
        var at = Gun.AddHours(10);   // not the row's mid-race default
        // The first DatePicker and first TimePicker on the page belong to the changeover row.
        phone.Send($"pick {Regex.Match(page, @"DatePicker \S+ (@\d+)").Groups[1].Value} {at:yyyy-MM-dd}");
        phone.Send($"pick {Regex.Match(page, @"TimePicker [\d:]+ (@\d+)").Groups[1].Value} {at:HH:mm}");
        Generate(phone, "4x4");
        var changeover = Assert.Single(WatchSystemConfig.LoadFromPreferences().SystemChangeovers);
        Assert.Equal(("3x6", (DateTime?)at), (changeover.SystemCode, changeover.StartsAt));
        var schedule = FileManager.LoadSchedule();
        // Before the changeover, 4x4 splits six crew into two watches of 3. Shifts ending at least
        // 4h before it must have three people.
        Assert.All(schedule.Where(s => s.EndTime <= at.AddHours(-4)), s => Assert.Equal(3, s.AssignedCrewIds.Count));
        // From 4h after the changeover, 3x6 gives three watches of 2. The 4h margins leave room
        // for the shifts around the change.
        Assert.All(schedule.Where(s => s.StartTime >= at.AddHours(4)), s => Assert.Equal(2, s.AssignedCrewIds.Count));
    }

    [Fact]
    public void WatchSetupTurnedAwayForWantOfARaceKeepsTheReminders()
    {
        using var phone = new Device().Welcome("Anna");
        // Without a race the page turns the user away at once.
        Assert.Contains("No race yet", phone.Send("menu Watch Setup"));
        phone.Send("tap OK");
        // the page never filled its reminder rows, so leaving it must not save them as none
        Assert.Equal(ReminderRule.Defaults().Count, WatchSystemConfig.LoadFromPreferences().Reminders.Count);
    }

    [Fact]
    public void AlarmsOnlyALongDeliveryArmsTheReArmNudges()
    {
        using var phone = Race();
        phone.Send("menu Crew");
        phone.Send("tap Your data, and this device's watch pairing");
        // Notifications are switched off and phone alarms on, so handovers go to phone alarms.
        phone.Send("check NotificationsSwitch off");
        phone.Send("check PhoneAlarmsSwitch on");
        phone.Send("go //schedule");
        phone.Send("tap GenerateDeliveryButton");
        // A 400h delivery, one person up, with 1h stints, has far more handovers than are
        // scheduled.
        phone.Send("type HoursEntry 400");
        phone.Send("pick OnDeckPicker 1 up");
        phone.Send("pick StintPicker 1 hour");
        phone.Send("tap Generate delivery schedule");
        phone.Send("tap OK");
        var alerts = phone.Send("alerts");   // more handovers than the phone holds: 48 of them and 2 nudges
        Assert.Contains("[alerts] 50 scheduled:", alerts);
        Assert.Contains("Open SyneVan to re-arm alerts", alerts);
    }

    [Fact]
    public void ASwapPicksTheSecondOfTwoCrewSharingAFirstName()
    {
        using var phone = Race();
        Generate(phone);
        phone.Send("tap OK");
        var crew = FileManager.LoadRaceCrew();
        // This Cara is added to the race crew only, not to the directory, and after the schedule
        // was made.
        var cara2 = new CrewMember { Name = "Cara", Surname = "Smith" };   // joins after the schedule was made
        crew.Add(cara2);
        FileManager.SaveRaceCrew(crew);
        phone.Send("go //schedule");
        phone.Send("tap " + Hours(12, 15));
        var sheet = phone.Send("tap Ben");
        // the second Cara offered is the one who just joined (two buttons of one text show their @N)
        var second = Regex.Matches(sheet, "Button \"(Cara[^\"]*)\"( (@\\d+))?").Last().Groups;
        phone.Send("tap " + (second[3].Success ? second[3].Value : second[1].Value));
        phone.Send("tap This shift only");
        var shift = FileManager.LoadSchedule().Single(s => s.StartTime == Gun.AddHours(12));
        Assert.Contains(cara2.Id, shift.AssignedCrewIds);
        // The first Cara, who was already in the race crew, must not be put on the shift.
        Assert.DoesNotContain(crew.First(c => c.Name == "Cara").Id, shift.AssignedCrewIds);
    }

    [Fact]
    public void ANegativeStandbyTotalOnASplitPatternDoesNotCrashTheEditor()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("go //settings/settingswatch");
        phone.Send("tap Manage my patterns");
        phone.Send("tap AddPatternButton");
        phone.Send("type NewCodeEntry Kestrel 3-9");
        phone.Send("type NewOnHoursEntry 3");
        phone.Send("type NewOffHoursEntry 9");
        phone.Send("tap Save");
        phone.Send("tap Edit");
        phone.Send("check StandbyCheck on");
        phone.Send("pick StandbyPositionPicker Split — some before, some after");
        // A negative standby total is shown as 0h before and 0h after.
        Assert.Contains("\"0h before, 0h after\"", phone.Send("type StandbyEntry -2"));
        phone.Send("tap Save");
        // Saving must not raise any unhandled exception, and the stored split is clamped to 0.
        Assert.Null(phone.Host.LastUnhandled);
        Assert.Equal(0, FileManager.LoadCustomSystems().Single().StandbySplitBeforeHours);
    }
}
