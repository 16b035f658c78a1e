/*
 * Tests the Tides page, the online tide and weather sources, the automatic tide refresh with its
 * limits, and almanac notes. Each test drives the UI with text commands sent to a Device, then
 * checks what FileManager and AppSettings hold. Online and SetUpWorldTides give the fetch tests a
 * common start: a new user on Home with an account, a region and a WorldTides key. The refresh
 * test reaches private static state of TideRefresh and WorldTidesService by reflection to force a
 * failure, and puts it back afterwards because static state outlives each Device. TideFetchLimit
 * is checked directly against a fixed time.
 */
using System.Reflection;

namespace SyneVan.Tests;

public class TidesTests
{
    /// <summary>A new user's first start with the web services answering: the account is made and Home opens.</summary>
    internal static Device Online(Services server, string name = "Anna")
    {
        // The first eight hex digits of a new Guid are added to the email, so repeated calls
        // against one server use different addresses.
        return new Device(services: server.Url).Welcome(name, name.ToLowerInvariant() + Guid.NewGuid().ToString("N")[..8] + "@example.org");
    }

    /// <summary>Data sources, as the Tides page's "Online tide sources" button opens it: the region and a WorldTides key.</summary>
    static void SetUpWorldTides(Device phone)
    {
        phone.Send("go //race/tides");
        phone.Send("tap Online tide sources");
        phone.Send("pick TideRegionPicker UK & Europe");
        phone.Send("type WorldTidesKeyEntry test-key");
        phone.Send("back");
    }

    [Fact]
    public void TidesPageFetchesForAPlaceReadsTheCurveAndKeepsManualTides()
    {
        using var server = new Services();
        using var phone = Online(server);
        SetUpWorldTides(phone);
        // The screen text is passed as the failure message, so a failed check prints what the page
        // showed.
        Assert.True(phone.Screen.Contains("No tides yet"), phone.Screen);

        // A place name goes through the place search, then WorldTides loads the tides there.
        phone.Send("tap ChangeLocationButton");
        phone.Send("type LocationEntry fowey");
        phone.Send("tap SetLocationButton");
        // The place search and the tide fetch finish after the taps return, so the test waits for
        // the status text before reading the page.
        phone.WaitFor("Loaded ");
        Assert.True(phone.Screen.Contains("Location: Fowey, 50.336°N 4.636°W (chosen by you)"), phone.Screen);
        Assert.True(phone.Screen.Contains("Showing: WorldTides"), phone.Screen);
        // The pattern fixes only the wording, because the direction and the next high or low
        // depend on when the test runs.
        Assert.Matches("Label #NowLabel \"(Flooding|Ebbing) — (high|low) at", phone.Screen);
        Assert.True(phone.Screen.Contains("Drawn from the tide's predicted height every half hour"), phone.Screen);
        Assert.Matches("CurveReadout \"Now \\d\\d:\\d\\d · (flooding|ebbing) · ~[0-9.]+ m · \\d+% done", phone.Screen);
        // More than four entries means more than one day of highs and lows was stored.
        Assert.True(FileManager.LoadTides().Count > 4);
        phone.Send("tap OK");

        // The cursor steps along the curve and back to now.
        phone.Send("tap 15 min ▶");
        // Off "Now", the readout starts with a three-letter day and a time.
        Assert.Matches("CurveReadout \"\\w{3} \\d\\d:\\d\\d · ", phone.Screen);
        phone.Send("tap Now");
        Assert.Contains("CurveReadout \"Now ", phone.Screen);

        phone.Send("check ShowTidesOnChartSwitch off");
        // The switch writes straight through to the stored setting.
        Assert.False(AppSettings.ShowTidesOnChart);

        // A manual low, which (unlike fetched tides) can be deleted.
        phone.Send("tap AddEntryButton");
        // Tomorrow's date keeps the manual entry in the future whatever time the test runs.
        phone.Send($"pick NewDatePicker {DateTime.Today.AddDays(1):yyyy-MM-dd}");
        phone.Send("pick NewTimePicker 03:33");
        phone.Send("pick NewKindPicker Low");
        phone.Send("tap Add");
        var when = $"{DateTime.Today.AddDays(1):ddd d MMM} · 03:33";
        Assert.True(phone.Screen.Contains(when), phone.Screen);
        // A manual tide has no Source, while fetched ones carry their service's name.
        Assert.Single(FileManager.LoadTides(), t => t.Source == null && t.Kind == TideKind.Low);
        // Taps Delete on the row that shows that day and time.
        phone.Send($"tap {when} > Delete");
        Assert.False(phone.Screen.Contains("Label \"" + when), phone.Screen);
        Assert.DoesNotContain(FileManager.LoadTides(), t => t.Source == null);

        // Clearing the place goes back to the region's centre and fetches for it.
        phone.Send("tap ChangeLocationButton");
        phone.Send("tap ClearLocationButton");
        phone.WaitFor("Loaded ");
        Assert.True(phone.Screen.Contains("Location: UK / Europe centre"), phone.Screen);
        // Clearing the place sets the stored latitude back to null, and the page then shows the
        // region's centre.
        Assert.Null(AppSettings.TidesLatitudeDeg);
    }

    [Fact]
    public void DataSourcesRefreshFromNoaaAndWorldTidesAndHoldBackARepeat()
    {
        using var server = new Services();
        using var phone = Online(server);
        phone.Send("go //race/tides");
        phone.Send("tap Online tide sources");

        phone.Send("pick TideRegionPicker US, Canada & Caribbean");
        phone.Send("type StationIdEntry 8518750");
        phone.Send("tap Refresh from NOAA");
        // The entry count is matched loosely because it depends on the days the service returns.
        Assert.Matches("NoaaStatusLabel \"Loaded \\d+ tide entries from NOAA.\"", phone.WaitFor("entries from NOAA"));
        Assert.All(FileManager.LoadTides(), t => Assert.StartsWith("NOAA", t.Source));

        phone.Send("pick TideRegionPicker UK & Europe");
        phone.Send("type WorldTidesKeyEntry test-key");
        phone.Send("tap Refresh from WorldTides");
        Assert.Contains("entries from WorldTides for UK / Europe centre", phone.WaitFor("entries from WorldTides"));
        // No NOAA entries remain, so the WorldTides refresh replaced the stored tides rather than
        // adding to them.
        Assert.All(FileManager.LoadTides(), t => Assert.StartsWith("WorldTides", t.Source));

        // The same place again within the hour is held back, to save the key's credits.
        phone.Send("tap Refresh from WorldTides");
        Assert.Contains("To save your WorldTides credits you can refresh again after", phone.WaitFor("credits"));

        // A wrong station is reported, and the tides are kept.
        phone.Send("pick TideRegionPicker US, Canada & Caribbean");
        phone.Send("type StationIdEntry 12");
        phone.Send("tap Refresh from NOAA");
        Assert.Contains("Couldn't refresh: Wrong Station ID", phone.WaitFor("Couldn't refresh"));
        // The failed NOAA refresh leaves the WorldTides entries stored a moment earlier in place.
        Assert.All(FileManager.LoadTides(), t => Assert.StartsWith("WorldTides", t.Source));
    }

    /// <summary>
    /// Private statics reached by reflection: the back-off deadline the test reads and resets, a
    /// second clock it only resets, and the WorldTides address it redirects.
    /// </summary>
    static readonly FieldInfo FailedUntil = typeof(TideRefresh).GetField("_failedUntil", BindingFlags.Static | BindingFlags.NonPublic)!;
    static readonly FieldInfo NextCheck = typeof(TideRefresh).GetField("_nextCheck", BindingFlags.Static | BindingFlags.NonPublic)!;
    static readonly PropertyInfo WorldTidesEndpoint = typeof(WorldTidesService).GetProperty("Endpoint", BindingFlags.Static | BindingFlags.NonPublic)!;

    [Fact]
    public void AutomaticRefreshFetchesWhenDueAndBacksOffAfterAFailure()
    {
        using var server = new Services();
        using var phone = Online(server);
        // The real address is kept first so the finally block can restore it for the tests that
        // follow.
        var endpoint = (string)WorldTidesEndpoint.GetValue(null)!;
        try
        {
            AppSettings.TideRegion = TideRegion.UkEurope;
            AppSettings.WorldTidesApiKey = "test-key";
            // The back-off field is static, so a deadline left by an earlier test in the process
            // is cleared first.
            FailedUntil.SetValue(null, DateTime.MinValue);

            // Nothing answers: the automatic fetch fails, and holds the next ones back.
            WorldTidesEndpoint.SetValue(null, "http://127.0.0.1:9/api/v3");
            TideRefresh.AutoIfDueAsync(appOpened: true).Wait();
            Assert.Empty(FileManager.LoadTides());
            // A failure holds automatic fetches back for about half an hour. Checking against 29
            // minutes leaves slack for the time the failed call took.
            Assert.True((DateTime)FailedUntil.GetValue(null)! > DateTime.Now.AddMinutes(29));

            // The service answers again, but the back-off still holds, even for an opening of the app.
            WorldTidesEndpoint.SetValue(null, endpoint);
            TideRefresh.AutoIfDueAsync(appOpened: true).Wait();
            Assert.Empty(FileManager.LoadTides());

            // Once the back-off has passed, the opening fetches; the 30 s tick then waits out its 5 minutes.
            FailedUntil.SetValue(null, DateTime.MinValue);
            TideRefresh.AutoIfDueAsync(appOpened: true).Wait();
            Assert.NotEmpty(FileManager.LoadTides());
            // Emptying the store makes any fetch by the next call visible.
            FileManager.SaveTides(new List<TideEntry>());
            // Without appOpened this is the periodic tick, which the fetch just made has put off,
            // so the store stays empty.
            TideRefresh.AutoIfDueAsync().Wait();
            Assert.Empty(FileManager.LoadTides());
        }
        finally
        {
            // Restores all three statics whether or not the asserts passed, so later tests see the
            // real address and no back-off.
            WorldTidesEndpoint.SetValue(null, endpoint);
            FailedUntil.SetValue(null, DateTime.MinValue);
            NextCheck.SetValue(null, DateTime.MinValue);
        }
    }

    [Fact]
    public void FetchLimitsHoldBackRepeatsButNotMovesAndNeverReplaceManualTides()
    {
        // A fixed time keeps these results independent of the clock.
        var now = new DateTime(2026, 6, 6, 12, 0, 0);
        // Within the hour at the same place: held back until an hour after the last fetch.
        Assert.Equal(now.AddMinutes(40), TideFetchLimit.NextAllowed(now.AddMinutes(-20), 50.3, -4.1, now, 50.3, -4.1, chosenByHand: true));
        // 61 minutes is past the hour, and null means a fetch is allowed now.
        Assert.Null(TideFetchLimit.NextAllowed(now.AddMinutes(-61), 50.3, -4.1, now, 50.3, -4.1, chosenByHand: true));
        // A place chosen by hand 0.01° away is another place; a clock set back never blocks.
        Assert.Null(TideFetchLimit.NextAllowed(now.AddMinutes(-20), 50.3, -4.1, now, 50.31, -4.1, chosenByHand: true));
        // A last fetch 20 minutes in the future, as after the clock is set back, gives null rather
        // than a wait of 80 minutes.
        Assert.Null(TideFetchLimit.NextAllowed(now.AddMinutes(20), 50.3, -4.1, now, 50.3, -4.1));

        static TideEntry Fetched(DateTime t) => new() { Time = t, Kind = TideKind.High, Source = "WorldTides", SourceLat = 50.3, SourceLon = -4.1 };
        // Eight highs six hours apart, starting an hour from now, reach 6 × 7 + 1 = 43 hours
        // ahead.
        var twoDays = Enumerable.Range(0, 8).Select(i => Fetched(now.AddHours(6 * i + 1))).ToList();
        // Two days ahead, the same place and a fetch 10 minutes ago: no refresh.
        Assert.False(TideFetchLimit.AutoRefreshNeeded(twoDays, now, 50.3, -4.1, true, now.AddMinutes(-10)));
        // The first three entries reach only 6 × 2 + 1 = 13 hours ahead.
        Assert.True(TideFetchLimit.AutoRefreshNeeded(twoDays.Take(3).ToList(), now, 50.3, -4.1, true, now.AddMinutes(-10)));   // less than a day left
        // The same tides do need a refresh when the app has just opened and the last fetch was two
        // hours ago.
        Assert.True(TideFetchLimit.AutoRefreshNeeded(twoDays, now, 50.3, -4.1, true, now.AddHours(-2), appJustOpened: true));
        Assert.True(TideFetchLimit.AutoRefreshNeeded(twoDays, now, 51.5, -4.1, true, now.AddMinutes(-10)));                      // moved far
        // An empty list needs a fetch even with no last-fetch time given.
        Assert.True(TideFetchLimit.AutoRefreshNeeded(new List<TideEntry>(), now, 50.3, -4.1, true));
        var withManual = twoDays.Take(3).Append(new TideEntry { Time = now.AddHours(2), Kind = TideKind.Low }).ToList();
        // One manual low blocks the refresh even after a far move with the app just opened, so it
        // is not written over.
        Assert.False(TideFetchLimit.AutoRefreshNeeded(withManual, now, 51.5, -4.1, true, null, appJustOpened: true));
    }

    [Fact]
    public void WeatherFetchesTheChosenModelForTheBoatsPlaceAndSumsUpTheRace()
    {
        using var server = new Services();
        using var phone = Online(server);
        // The race starts three hours from now and lasts 12, which gives Home a race period for
        // the "Once racing" summary.
        var gun = DateTime.Now.AddHours(3);
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = "Round the Island";
        config.RaceDate = gun.Date;
        config.StartTime = new TimeSpan(gun.Hour, gun.Minute, 0);
        config.DurationHours = 12;
        WatchSystemConfig.SaveToPreferences(config);

        phone.Send("go //race/tides");
        phone.Send("tap Online tide sources");
        phone.Send("pick TideRegionPicker UK & Europe");
        phone.Send("pick WeatherModelPicker UKMO");
        phone.Send("tap Refresh weather");
        Assert.Contains("WeatherStatusLabel \"Last fetched", phone.WaitFor("Last fetched"));
        var forecast = FileManager.LoadWeather();
        Assert.NotNull(forecast);
        // The fetched forecast holds 48 hourly values.
        Assert.Equal(48, forecast!.Hourly.Count);

        phone.Send("go //home");
        // With no GPS fix and no chosen place, the weather is for the region's point, shown to two
        // decimals.
        Assert.Contains("WeatherLocationLabel \"For 50.80°N, 1.10°W (region)\"", phone.Screen);
        Assert.Contains("WeatherModelLabel \"UKMO\"", phone.Screen);
        Assert.Matches("WeatherNowLabel \"\\d+ kt [NSEW]+ · -?\\d+°C · ", phone.Screen);
        Assert.True(phone.Screen.Contains("Once racing: "), phone.Screen);
    }

    [Fact]
    public void AlmanacNotesAreAddedEditedSearchedFilteredAndDeleted()
    {
        // No server is needed, because the almanac is stored on the device.
        using var phone = new Device().Welcome("Anna");
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = "Round the Island";
        config.RaceDate = DateTime.Today;
        config.StartTime = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, 0);
        config.DurationHours = 24;
        WatchSystemConfig.SaveToPreferences(config);

        phone.Send("go //almanac");
        phone.Send("tap AddNoteButton");
        phone.Send("pick NewTypePicker New");
        // Picking "New" opens a prompt for the new type's name.
        Assert.True(phone.WaitFor("Name for the new type").Contains("Name for the new type"), phone.Screen);
        phone.Send("type e.g. VHF channel");
        phone.Send("tap Add");
        phone.Send("type NewDisplayEntry Sill closes now");
        phone.Send("type NewDetailEditor Hamble sill shuts two hours after high water");
        var at = DateTime.Now.AddHours(1);
        phone.Send($"pick NewDatePicker {at:yyyy-MM-dd}");
        phone.Send($"pick NewTimePicker {at:HH:mm}");
        phone.Send("check NewRecurringCheck on");
        phone.Send("check NewChartSwitch on");
        phone.Send("tap Add");
        var note = Assert.Single(FileManager.LoadAlmanac());
        Assert.Equal("VHF Channel", note.Subject);
        Assert.Equal("Sill closes no", note.Display);   // the chart label keeps 14 letters
        Assert.True(phone.Screen.Contains("Sill closes no"), phone.Screen);

        // Edited in place: the chart label.
        phone.Send("tap Sill closes no > Edit");
        // Reads the list's only row through Host.Run and sets its EditDisplay by reflection, in
        // place of typing in the row's editor.
        var row = phone.Host.Run(() => ((CollectionView)Shell.Current.CurrentPage.FindByName("AlmanacList")).ItemsSource.Cast<object>().Single());
        phone.Host.Run(() => row.GetType().GetProperty("EditDisplay")!.SetValue(row, "Sill shuts"));
        phone.Send("tap Save");
        Assert.Equal("Sill shuts", Assert.Single(FileManager.LoadAlmanac()).Display);
        Assert.True(phone.Screen.Contains("Sill shuts"), phone.Screen);
        // It rides on the watch chart during the race.
        var race = WatchSystemConfig.LoadFromPreferences();
        // The start is the race date plus the start time, and the 24-hour window covers the note
        // set an hour from now.
        var start = race.RaceDate.Date + race.StartTime;
        // The chart event is titled with the edited label.
        Assert.Contains(WatchQueue.ExpandAlmanacEvents(FileManager.LoadAlmanac(), start, start.AddHours(24)), e => e.Title == "Sill shuts");

        phone.Send("tap AddNoteButton");
        phone.Send("pick NewTypePicker Lock");
        phone.Send("type NewDisplayEntry Lock opens");
        phone.Send("tap Add");
        // The second note has no date or detail, only a type and a label.
        Assert.Equal(2, FileManager.LoadAlmanac().Count);

        phone.Send("tap SearchToggleButton");
        // Lower-case "hamble" is found only in the first note's detail, so search looks at detail
        // text and ignores case.
        phone.Send("type SearchEntry hamble");
        Assert.True(phone.Screen.Contains("Sill shuts"), phone.Screen);
        Assert.False(phone.Screen.Contains("Lock opens"), phone.Screen);
        // An empty search shows every note again before the type filter is tried.
        phone.Send("type SearchEntry ");
        phone.Send("tap FilterToggleButton");
        phone.Send("pick FilterTypePicker Lock");
        Assert.True(phone.Screen.Contains("Lock opens"), phone.Screen);
        Assert.False(phone.Screen.Contains("Sill shuts"), phone.Screen);
        phone.Send("pick FilterTypePicker All");

        phone.Send("tap Lock opens > Delete");
        // Delete asks first, and the second tap confirms in that dialog.
        phone.WaitFor("Delete entry?");
        phone.Send("tap Delete");
        Assert.False(phone.Screen.Contains("Lock opens"), phone.Screen);
        Assert.Single(FileManager.LoadAlmanac());

        Assert.Contains("VHF Channel", FileManager.LoadAlmanacTypes());
        phone.Send("tap AddNoteButton");
        phone.Send("tap ManageTypesButton");
        phone.WaitFor("Remove a type");
        phone.Send("tap VHF Channel");
        phone.WaitFor("Remove type?");
        phone.Send("tap Remove");
        // The type made by the first note is removed from the stored list of types.
        Assert.DoesNotContain("VHF Channel", FileManager.LoadAlmanacTypes());
    }

    [Fact]
    public void TextTypedInOneAlmanacFormIsKeptWhenAnotherIsOpenedAndSaved()
    {
        using var phone = new Device().Welcome("Anna");
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = "Round the Island";
        config.RaceDate = DateTime.Today;
        WatchSystemConfig.SaveToPreferences(config);
        phone.Send("go //almanac");
        foreach (var label in new[] { "Sill shuts", "Lock opens" })
        {
            phone.Send("tap AddNoteButton");
            phone.Send("pick NewTypePicker Lock");
            phone.Send("type NewDisplayEntry " + label);
            phone.Send("tap Add");
        }
        phone.Send("tap Sill shuts > Edit");
        // The label entry is addressed by its quoted placeholder text.
        phone.Send("type \"Chart label (optional)\" Sill closes");
        Assert.True(phone.Send("tap Lock opens > Edit").Contains("Entry \"Sill closes\""), phone.Screen);   // the second form opens too
        phone.Send("tap Save");                 // the first note's
        // The text typed before the second form opened is what was saved.
        Assert.Contains(FileManager.LoadAlmanac(), a => a.Display == "Sill closes");
    }
}
