using System.Linq;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;                    // Launcher
using Microsoft.Maui.ApplicationModel.DataTransfer;      // Share, ShareTextRequest

namespace SyneVan;

public partial class RaceCalendarPage : ContentPage
{
    public RaceCalendarPage()
    {
        InitializeComponent();
        // The three lists' item views are built in code.
        BindableLayout.SetItemTemplate(UpcomingList, CreateUpcomingRaceTemplate());
        BindableLayout.SetItemTemplate(OtherBoatsList, new DataTemplate(LoadOtherBoatRaceTemplate));
        PastList.ItemTemplate = CreatePastRaceTemplate();

        FloatingAdd.Attach(this, AddUpcomingButton, null);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        InviteCrewButton.IsVisible = Capabilities.CanInviteCrew;

        // Owners see "Invite crew"; devices that aren't read-only see
        // "Join a club race". Hide the whole action card when neither shows.
        JoinClubRaceButton.IsVisible = !CrewReadOnly.IsReadOnly;
        // Shown if either button is visible. Both visibilities are set just above, so they are
        // current here.
        CalendarActionsCard.IsVisible = InviteCrewButton.IsVisible
                                       || JoinClubRaceButton.IsVisible;

        // Every list is rebuilt on each appearance, so edits made on pushed pages show up on
        // return.
        RefreshCurrent();
        RefreshUpcoming();
        RefreshOtherBoats();
        RefreshPast();
    }

    /// <summary>
    /// Other boats' planned races, as a quick way to hop between boats that
    /// share a device. Tapping one offers to switch the app to that boat —
    /// nothing here is deleted; switching back restores this one.
    /// </summary>
    private void RefreshOtherBoats()
    {
        var others = CrossBoatRaces.Upcoming(DateTime.Now);
        // The card hides when no other boat has planned races.
        OtherBoatsCard.IsVisible = others.Count > 0;
        BindableLayout.SetItemsSource(OtherBoatsList, others);
    }

    private async void OnOtherBoatRaceTapped(object? sender, EventArgs e)
    {
        if ((sender as Frame)?.BindingContext is not CrossBoatRaces.Row row)
        {
            return;
        }

        string message =
            $"\"{row.Title}\" is on {row.BoatName}'s calendar. Switch this device " +
            $"to {row.BoatName} to open it? Nothing is deleted, and you can switch back.";
        // A clash adds a warning but still allows the switch.
        if (row.Clashes)
        {
            message += "\n\nThis boat is planning the same race that day. You can only " +
                       "sail one — answer your availability on whichever boat you're " +
                       "actually doing it with.";
        }

        if (!await Dialogs.ShowAlert(this, "Switch to " + row.BoatName + "?", message, "Switch", "Cancel"))
        {
            return;
        }

        var switched = await BoatSwitcher.SwitchToAsync(row.BoatId);
        // On failure the page stays on this boat and shows the reason, or a generic one if Message
        // is null.
        if (!switched.Ok)
        {
            await Dialogs.ShowAlert(this, "Couldn't switch", switched.Message ?? "The switch didn't complete.", "OK");
            return;
        }

        // This runs only after a successful switch, so the shell is rebuilt for the boat now in
        // use.
        await AppShell.RebuildForNewBoatAsync(this);
    }

    /// <summary>
    /// "What does your crew look like?" WhatsApp-first share dialog.
    /// We try to launch WhatsApp directly via its <c>wa.me/?text=</c>
    /// universal-link URL;  if the platform can't open WhatsApp (e.g. no
    /// WhatsApp installed, or scheme blocked) we fall back to the system
    /// share sheet with the same text, so every sailor still gets a way
    /// in.
    ///
    /// Message intro reads "{boat} — please set your race availability
    /// 🗓️", then lists the upcoming races and ends with the instruction
    /// to tap the menu's 🗓 My availability entry.
    /// </summary>
    private async void OnInviteCrewClicked(object? sender, EventArgs e)
    {
        var message = BuildAvailabilityInvite();

        // The whole message is percent-escaped so newlines, emoji and the arrow survive inside the
        // query string.
        var whatsAppUrl = "https://wa.me/?text=" + Uri.EscapeDataString(message);
        var opened = false;
        try
        {
            // OpenAsync returning false means nothing handled the link. That also drops through to
            // the share sheet below.
            opened = await Launcher.Default.OpenAsync(new Uri(whatsAppUrl));
        }
        catch
        {
            // Some platforms throw if no registered handler is available
            // for the URL — swallow and drop through to the share sheet.
            opened = false;
        }

        // If WhatsApp opened, the share sheet is skipped, so the crew gets only one invite.
        if (opened)
        {
            return;
        }

        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Crew availability",
                Subject = "Crew availability",
                Text = message,
            });
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Build the invite text. Lists the upcoming races with their start
    /// times, then asks crew to open the SyneVan menu's 🗓 My availability
    /// entry to mark themselves in / maybe / out for each. If there are no
    /// races, we omit the list and just ask the crew to check the app —
    /// better than reading "Upcoming races:" with nothing after it.
    /// </summary>
    private static string BuildAvailabilityInvite()
    {
        var boatName = AppSettings.BoatName;
        // A blank boat name falls back to "Crew" so the intro line never starts with a bare dash.
        var boatLabel = string.IsNullOrWhiteSpace(boatName) ? "Crew" : boatName;

        var races = FileManager.LoadUpcomingRaces()
            .OrderBy(r => (r.Date == default ? DateTime.Today : r.Date.Date) + r.StartTime)
            .ToList();

        var lines = new List<string>
        {
            boatLabel + " — please set your race availability 🗓️",
            "",
        };

        // With no races, the "Upcoming races:" heading is left out, so the message is just the
        // intro and the instruction.
        if (races.Count == 0)
        {
            lines.Add("Open SyneVan → menu → My availability to mark yourself In / Maybe / Out for each race.");
        }
        else
        {
            lines.Add("Upcoming races:");
            foreach (var race in races)
            {
                var start = (race.Date == default ? DateTime.Today : race.Date.Date) + race.StartTime;
                var name = string.IsNullOrWhiteSpace(race.Name)
                           ? "(unnamed race)"
                           : race.Name;
                lines.Add("• " + name + " — " + TimeFormat.WithDate(start));
            }
            lines.Add("");
            lines.Add("Open SyneVan → menu → My availability and tap In / Maybe / Out for each. Thanks!");
        }

        return string.Join("\n", lines);
    }

    // ------------------------------------------------------------------
    // Upcoming races
    // ------------------------------------------------------------------

    private void RefreshUpcoming()
    {
        var availability = FileManager.LoadAvailability();
        var now = DateTime.Now;

        var upcomingAll = FileManager.LoadUpcomingRaces()
            .Select(r =>
            {
                return new UpcomingRow
                {
                    Id = r.Id,
                    Name = string.IsNullOrWhiteSpace(r.Name) ? "(unnamed race)" : r.Name,
                    WhenSummary = BuildUpcomingSummary(r),
                    StartSummary = BuildUpcomingStart(r),
                    WhereSummary = BuildUpcomingWhere(r),
                    DateBadge = IconDecor.DateBadge(
                        (r.Date == default ? DateTime.Today : r.Date.Date) + r.StartTime),
                    AvailabilitySummary = BuildAvailabilitySummary(r.Id, r.SelectedCrewIds.Count, availability),
                    SortDate = (r.Date == default ? DateTime.Today : r.Date.Date) + r.StartTime,
                    ClubSummary = r.IsFromClub ? "From " + r.ClubName : "",
                    StartsSummary = BuildStartsSummary(r),
                };
            });

        // Only archived entries whose start is still in the future are
        // upcoming; ended archived entries live in the Past list, so the
        // two lists never overlap.
        var archived = FileManager.LoadRaceArchive()
            .Where(r => r.StartedAt > now)
            .Select(r => new UpcomingRow
            {
                Id = r.Id,
                Name = string.IsNullOrWhiteSpace(r.Name) ? "(unnamed race)" : r.Name,
                WhenSummary = BuildWhenSummary(r),
                StartSummary = BuildArchiveStart(r),
                WhereSummary = BuildArchiveWhere(r),
                DateBadge = IconDecor.DateBadge(r.StartedAt),
                AvailabilitySummary = BuildAvailabilitySummary(r.Id, 0, availability),
                SortDate = r.StartedAt,
                FromArchive = true,
            });

        // Both sources are sorted together by SortDate, so archived and planned races interleave
        // by start time.
        var merged = upcomingAll.Concat(archived)
            .OrderBy(x => x.SortDate)
            .ToList();

        BindableLayout.SetItemsSource(UpcomingList, merged);
        NoUpcomingHint.IsVisible = merged.Count == 0;
    }

    /// <summary>
    /// "Other classes start: 7L 11:15 · B10 11:25 ..." One line for the whole
    /// fleet. Classes without a start give NO clue — we never guess a time.
    /// Empty when there are no other starts recorded, so the line just hides.
    /// </summary>
    private static string BuildStartsSummary(UpcomingRace r)
    {
        var others = r.ClassStarts
            .Where(c => c.IsComplete)
            .OrderBy(c => c.StartTime)
            .Select(c => c.Class + " " + TimeFormat.Short(c.StartTime!.Value))
            .ToList();

        return others.Count == 0 ? "" : "Other classes start: " + string.Join(" · ", others);
    }

    private static string BuildAvailabilitySummary(Guid raceId, int picked, List<CrewAvailability> availability)
    {
        var forRace = availability.Where(a => a.RaceId == raceId).ToList();
        var avail = forRace.Count(a => a.Status == AvailabilityStatus.Available);
        var maybe = forRace.Count(a => a.Status == AvailabilityStatus.Maybe);
        // A race with replies but none Available or Maybe still shows counts, for example "0
        // available · 0 maybe · 0 picked". The "no replies" text appears only when there are no
        // replies at all and no crew is picked.
        if (forRace.Count == 0 && picked == 0)
        {
            return "No availability replies yet";
        }
        return $"{avail} available · {maybe} maybe · {picked} picked";
    }

    private static string BuildUpcomingStart(UpcomingRace r)
    {
        // Start row only — the voyage (From → To) is shown separately so it
        // can't be missed.
        var start = (r.Date == default ? DateTime.Today : r.Date.Date) + r.StartTime;
        var summary = "Starts " + TimeFormat.WithDate(start);
        if (r.DurationHours > 0)
        {
            summary += $" · {r.DurationHours}h";
        }
        return summary;
    }

    private static string BuildUpcomingWhere(UpcomingRace r)
    {
        // Pin gets the voyage on its OWN line for every course kind that has
        // one; without a port it falls back to the course kind.
        if (CourseTypes.ShowsVoyage(r.CourseType) &&
            (!string.IsNullOrWhiteSpace(r.FromPort) || !string.IsNullOrWhiteSpace(r.ToPort)))
        {
            return r.FromPort + " → " + r.ToPort;
        }
        return r.CourseType ?? "";
    }

    // ------------------------------------------------------------------
    // Current race
    //
    // Read from the stored watch configuration.
    // ------------------------------------------------------------------

    private void RefreshCurrent()
    {
        var stored = WatchSystemConfig.LoadFromPreferences();

        // The placeholder name still shows with the stored start line, even when no race is set
        // up.
        var name = string.IsNullOrWhiteSpace(stored.RaceName) ? "(no race set up yet)" : stored.RaceName;
        var when = stored.EffectiveRaceStart;

        CurrentRaceLabel.Text = name;

        CurrentRaceLines.Children.Clear();
        CurrentRaceLines.Children.Add(IconLine(
            (MenuIcon.Calendar, "Starts " + TimeFormat.WithDate(when)),
            stored.DurationHours <= 0 ? null : (MenuIcon.Stopwatch, $"{stored.DurationHours}h")));

        // Pin line mirrors the calendar row UNDER the date.
        var voyage = CourseTypes.ShowsVoyage(stored.CourseType)
                && (!string.IsNullOrWhiteSpace(stored.LastPort)
                    || !string.IsNullOrWhiteSpace(stored.NextPort));

        var place = voyage
            ? stored.LastPort + " → " + stored.NextPort
            : stored.CourseType ?? "";

        // A blank place adds no pin line at all, instead of an empty one.
        if (!string.IsNullOrWhiteSpace(place))
        {
            CurrentRaceLines.Children.Add(IconLine((MenuIcon.Pin, place), null));
        }
    }

    private static View IconLine(
        (MenuIcon Icon, string Text) first,
        (MenuIcon Icon, string Text)? second)
    {
        var row = new HorizontalStackLayout { Spacing = 8 };

        row.Children.Add(IconDecor.Glyph(first.Icon, 15, "BrandMuted"));
        row.Children.Add(Caption(first.Text));

        // The optional second item is preceded by a separator dot.
        if (second is { } s)
        {
            row.Children.Add(Caption("·"));
            row.Children.Add(IconDecor.Glyph(s.Icon, 15, "BrandMuted"));
            row.Children.Add(Caption(s.Text));
        }

        return row;
    }

    private static Label Caption(string text)
    {
        var label = new Label { Text = text, VerticalOptions = LayoutOptions.Center };
        HubStatusCard.ApplyStyle(label, "Caption");
        return label;
    }

    private static string BuildArchiveStart(RaceArchiveEntry r)
    {
        var start = "Starts " + TimeFormat.WithDateYear(r.StartedAt);
        if (r.DurationHours > 0)
        {
            start += $" · {r.DurationHours}h";
        }
        return start;
    }

    private static string BuildArchiveWhere(RaceArchiveEntry r)
    {
        // Past races show the SAME trip as the upcoming row: with a port the
        // From → To, without one the course kind we saved.
        if (CourseTypes.ShowsVoyage(r.CourseType) &&
            (!string.IsNullOrWhiteSpace(r.FromPort) || !string.IsNullOrWhiteSpace(r.ToPort)))
        {
            return r.FromPort + " → " + r.ToPort;
        }
        return r.CourseType ?? "";
    }

    private static string BuildUpcomingSummary(UpcomingRace r)
    {
        var start = (r.Date == default ? DateTime.Today : r.Date.Date) + r.StartTime;
        var summary = "Starts " + TimeFormat.WithDate(start);
        if (r.DurationHours > 0)
        {
            summary += $" · {r.DurationHours}h";
        }
        // Unlike BuildUpcomingStart, this folds the voyage into the same line.
        if (CourseTypes.ShowsVoyage(r.CourseType) &&
            (!string.IsNullOrWhiteSpace(r.FromPort) || !string.IsNullOrWhiteSpace(r.ToPort)))
        {
            summary += " · " + r.FromPort + " → " + r.ToPort;
        }
        return summary;
    }

    private async void OnAddUpcomingClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new UpcomingRaceEditPage(null));
    }

    /// <summary>
    /// Crew sail races that other boats organise.
    /// </summary>
    private async void OnJoinClubRaceClicked(object? sender, EventArgs e)
    {
        try
        {
            await Navigation.PushAsync(new JoinRacePage(false));
        }
        catch (Exception ex)
        {
            // A failed navigation is logged rather than left to escape the async void handler.
            CrashLog.Record("Race Calendar: join a race", ex);
        }
    }

    private async void OnEditUpcomingClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not UpcomingRow row)
        {
            return;
        }

        // Archived rows open the past-race editor on the stored entry. If it has gone since the
        // last refresh, nothing happens.
        if (row.FromArchive)
        {
            var archived = FileManager.LoadRaceArchive()
                .FirstOrDefault(r => r.Id == row.Id);
            if (archived is not null)
            {
                await Navigation.PushAsync(new PastRaceEditPage(archived));
            }
            return;
        }

        var race = FileManager.LoadUpcomingRaces()
            .FirstOrDefault(r => r.Id == row.Id);
        if (race is null)
        {
            return;
        }

        await Navigation.PushAsync(new UpcomingRaceEditPage(race));
    }

    private async void OnDeleteUpcomingClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not UpcomingRow row)
        {
            return;
        }

        // Removing a planned race outright changes the skipper's plan, so
        // it has to pass the admin gate first.
        if (!await AdminGate.EnsureAllowedAsync(this))
        {
            return;
        }

        if (!await Dialogs.ShowAlert(this, "Delete?", $"Remove {row.Name} from the upcoming list?", "Delete", "Cancel"))
        {
            return;
        }

        // Archived rows are removed from the archive, and Past is refreshed because both lists are
        // drawn from it.
        if (row.FromArchive)
        {
            var archive = FileManager.LoadRaceArchive();
            archive.RemoveAll(r => r.Id == row.Id);
            FileManager.SaveRaceArchive(archive);
            RefreshUpcoming();
            RefreshPast();
            return;
        }

        // Any matching Id is removed, so duplicate entries go together.
        var races = FileManager.LoadUpcomingRaces();
        races.RemoveAll(r => r.Id == row.Id);
        FileManager.SaveUpcomingRaces(races);
        RefreshUpcoming();
    }

    private async void OnStartUpcomingClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not UpcomingRow row)
        {
            return;
        }

        if (row.FromArchive)
        {
            // Pressing Start on an archived row moves it out of the archive for good, even if the
            // details page is then left without starting. The next refresh shows it as an ordinary
            // upcoming race.
            var promoted = PromoteArchivedToUpcoming(row.Id);
            if (promoted is null)
            {
                return;
            }
            await Navigation.PushAsync(new RaceDetailsPage(promoted));
            return;
        }

        var race = FileManager.LoadUpcomingRaces()
            .FirstOrDefault(r => r.Id == row.Id);
        if (race is null)
        {
            return;
        }

        await Navigation.PushAsync(new RaceDetailsPage(race));
    }

    /// <summary>
    /// Move an archived (not yet started) race back to Upcoming so it can be
    /// acted on like any other planned race.
    /// </summary>
    private static UpcomingRace? PromoteArchivedToUpcoming(Guid id)
    {
        var archive = FileManager.LoadRaceArchive();
        var entry = archive.FirstOrDefault(r => r.Id == id);
        if (entry is null)
        {
            return null;
        }

        // The entry is removed from the archive before the upcoming copy is saved. If the second
        // save fails, the race is left in neither list.
        archive.RemoveAll(r => r.Id == entry.Id);
        FileManager.SaveRaceArchive(archive);

        // This builds a fresh UpcomingRace that keeps the archive entry's Id, so availability
        // replies keyed to it still match the promoted race. Its crew selection starts empty.
        var race = new UpcomingRace
        {
            Id = entry.Id,
            Name = entry.Name,
            Date = entry.StartedAt.Date,
            StartTime = entry.StartedAt.TimeOfDay,
            DurationHours = entry.DurationHours,
            FromPort = entry.FromPort,
            ToPort = entry.ToPort,
            CourseType = entry.CourseType,
            BoatCallTime = entry.BoatCallAt?.TimeOfDay,
            RaceEndDate = entry.RaceEndDate,
            RacesPerDay = entry.RacesPerDay,
        };

        var upcoming = FileManager.LoadUpcomingRaces();
        upcoming.Add(race);
        FileManager.SaveUpcomingRaces(upcoming);
        return race;
    }

    private async void OnAvailabilityClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not UpcomingRow row)
        {
            return;
        }

        // Opening availability for an archived row also promotes it, the same as Start. Merely
        // looking at availability moves the race into the upcoming list.
        var race = row.FromArchive
            ? PromoteArchivedToUpcoming(row.Id)
            : FileManager.LoadUpcomingRaces().FirstOrDefault(r => r.Id == row.Id);
        if (race is null)
        {
            return;
        }

        await Navigation.PushAsync(new RaceAvailabilityPage(race));
    }

    private async void OnRaceEntryClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not UpcomingRow row)
        {
            return;
        }

        // Race entry promotes archived rows the same way, so only the promoted copy is edited.
        var race = row.FromArchive
            ? PromoteArchivedToUpcoming(row.Id)
            : FileManager.LoadUpcomingRaces().FirstOrDefault(r => r.Id == row.Id);
        if (race is null)
        {
            return;
        }

        await Navigation.PushAsync(new RaceEntryPage(race));
    }

    // ------------------------------------------------------------------
    // Past races
    // ------------------------------------------------------------------

    private void RefreshPast()
    {
        var now = DateTime.Now;
        // This filter is the complement of the archived filter in RefreshUpcoming. If either
        // comparison changes, the other must change too, or rows will show twice or vanish.
        var rows = FileManager.LoadRaceArchive()
            .Where(r => r.StartedAt <= now)
            .OrderByDescending(r => r.EndedAt)
            .Select(r => new PastRaceRow
            {
                Id = r.Id,
                Name = r.Name,
                WhenSummary = BuildWhenSummary(r),
                CrewSummary = r.CrewNames.Count == 0
                    ? "No crew recorded."
                    : $"{r.CrewNames.Count} crew",
                ResultSummary = BuildResultSummary(r),
                HelmSummary = BuildHelmSummary(r.HelmLog, r.EndedAt),
                PingSummary = BuildPingSummary(r.PingResults),
                RolesSummary = BuildRolesSummary(r),
                RaceReview = r.RaceReview ?? "",
                ResultsLink = r.ResultsLink ?? "",
                NewsLink = r.NewsLink ?? "",
            })
            .ToList();

        PastList.ItemsSource = rows;
        NoPastLabel.IsVisible = rows.Count == 0;
    }
}
