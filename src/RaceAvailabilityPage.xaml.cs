namespace SyneVan;

// Crew availability for one upcoming race. One row per known crew with an
// In / Maybe / Out chip that an admin can set on their behalf (crew without
// the app, or not logged in), plus an "Include" checkbox for picking the
// day's hands. Save persists availability + the selected crew, which is what
// gets checked in to the race.
public partial class RaceAvailabilityPage : ContentPage
{
    private readonly Guid raceId;
    private UpcomingRace? race;
    private List<CrewAvailability> availability = new();
    private readonly List<Row> rows = new();

    // Unsaved-change guard: chip toggles and checkbox flips both count.
    private readonly DirtyGuard dirty = new();

    public RaceAvailabilityPage(UpcomingRace upcoming)
    {
        InitializeComponent();
        raceId = upcoming.Id;
        // Unsaved-change confirm on the Shell / top-arrow back too.
        NavBarView.ConfirmLeave = () => dirty.ConfirmLeaveAsync(this, SaveAsync);
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(async () => await LeaveIfConfirmedAsync()) });
    }

    protected override bool OnBackButtonPressed()
    {
        if (!dirty.IsDirty) return base.OnBackButtonPressed();
        _ = LeaveIfConfirmedAsync();   // ask before leaving unsaved availability
        return true;                    // swallow — destructive pop only via the prompt
    }

    private async Task LeaveIfConfirmedAsync()
    {
        if (await dirty.ConfirmLeaveAsync(this, SaveAsync))
            await Navigation.PopAsync();
    }

    // Read-only crew may view the grid; everyone else must pass the admin gate.
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Read-only crew skip the admin gate. If the gate refuses, the page stays empty.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;
        // Load runs on appearance unless there are unsaved edits, and rebuilds the rows from
        // stored data.
        if (!dirty.IsDirty) Load();
        ReadOnlyLock.Apply(this);   // grid read-only for crew
    }

    private void Load()
    {
        dirty.Clear();
        race = FileManager.LoadUpcomingRaces().FirstOrDefault(r => r.Id == raceId);
        if (race is null) { RaceNameLabel.Text = "Race not found."; return; }

        availability = FileManager.LoadAvailability();
        var picked = race.SelectedCrewIds.ToHashSet();
        RaceNameLabel.Text = string.IsNullOrWhiteSpace(race.Name) ? "(unnamed race)" : race.Name;
        // A race with no date is shown as today. For example, a StartTime of 14:30 on an undated
        // race reads as today at 14:30.
        var startsMoment = (race.Date == default(DateTime) ? DateTime.Today : race.Date.Date) + race.StartTime;
        RaceWhenLabel.Text = "Starts " + TimeFormat.WithDate(startsMoment)
            + (race.DurationHours > 0 ? $" · {race.DurationHours}h" : "");

        var crew = FileManager.LoadAllKnownCrew()
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        CrewList.Children.Clear();
        rows.Clear();
        EmptyHint.IsVisible = crew.Count == 0;

        // Disambiguated display via the shared helper (own directory
        // only, so no roster context needed here).
        var names = CrewNames.Disambiguate(crew);

        foreach (var c in crew)
        {
            var status = Availability.Get(availability, raceId, c.Id);
            // A crew member starts ticked only if their id is already in the race's saved
            // selection.
            var row = new Row { Member = c, Status = status, Included = picked.Contains(c.Id) };

            var name = new Label
            {
                Text = names.TryGetValue(c.Id, out var nm) ? nm : c.DisplayName,
                VerticalOptions = LayoutOptions.Center,
                FontSize = AppFonts.Size("FontSizeCompact"),
                LineBreakMode = LineBreakMode.TailTruncation,
            };

            var chip = new Button
            {
                Text = Availability.ShortLabel(status),
                FontSize = AppFonts.Size("FontSizeMicro"),
                Padding = new Thickness(10, 2),
                HeightRequest = 30,
                MinimumHeightRequest = 30,
                WidthRequest = 78,
                CornerRadius = 8,
                TextColor = Colors.White,
                BackgroundColor = StatusColor(status),
            };
            // The handler captures this row, so each chip cycles only its own crew member's
            // status.
            chip.Clicked += (_, _) => CycleStatus(row);
            row.Chip = chip;

            var include = new CheckBox
            {
                IsChecked = row.Included,
                VerticalOptions = LayoutOptions.Center,
                Scale = 0.85,
                MinimumHeightRequest = 0,   // tiny visual, generous hit area not needed per-row
                MinimumWidthRequest = 0,
            };
            include.CheckedChanged += (_, e) => { dirty.MarkDirty(); row.Included = e.Value; RefreshSummary(); };
            row.Include = include;

            // [Name .. grow] [status chip] [include]
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                ColumnSpacing = 8,
                HeightRequest = 34,
            };
            grid.Add(name, 0);
            grid.Add(chip, 1);
            grid.Add(include, 2);
            CrewList.Children.Add(grid);

            rows.Add(row);
        }

        RefreshSummary();
    }

    // Cycle a crew's status for this race: unknown → available → maybe → out → unknown.
    private void CycleStatus(Row row)
    {
        dirty.MarkDirty();
        // The discard arm also catches Unavailable and any other value, which all wrap back to
        // Unknown.
        row.Status = row.Status switch
        {
            AvailabilityStatus.Unknown => AvailabilityStatus.Available,
            AvailabilityStatus.Available => AvailabilityStatus.Maybe,
            AvailabilityStatus.Maybe => AvailabilityStatus.Unavailable,
            _ => AvailabilityStatus.Unknown,
        };
        row.Chip.Text = Availability.ShortLabel(row.Status);
        row.Chip.BackgroundColor = StatusColor(row.Status);
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        // The four status counts cover every row between them. With 5 rows (2 in, 1 maybe, 0 out),
        // the label shows 2 available · 1 maybe · 0 out · 2 no reply.
        int cnt(AvailabilityStatus s) => rows.Count(r => r.Status == s);
        int picked = rows.Count(r => r.Included);
        SummaryLabel.Text = $"{cnt(AvailabilityStatus.Available)} available · " +
                            $"{cnt(AvailabilityStatus.Maybe)} maybe · " +
                            $"{cnt(AvailabilityStatus.Unavailable)} out · " +
                            $"{cnt(AvailabilityStatus.Unknown)} no reply    —    {picked} picked";
    }

    private void OnPickAvailableClicked(object sender, EventArgs e)
    {
        dirty.MarkDirty();
        foreach (var row in rows)
        {
            // Only Available counts. Maybe and no reply are unticked, so any manual ticks are
            // replaced.
            bool want = row.Status == AvailabilityStatus.Available;
            row.Included = want;
            // Setting IsChecked raises CheckedChanged, which updates Included and the summary
            // again. The direct assignment above keeps the row consistent either way.
            row.Include.IsChecked = want;
        }
        RefreshSummary();
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        await SaveAsync();
        await Dialogs.ShowAlert(this, "Saved", "Availability and crew selection saved. Starting this race will add the picked crew.", "OK");
    }

    // Persist availability + selection. Silent no-op when the race is gone;
    // backs OnSaveClicked and the unsaved-change Save.
    private Task<bool> SaveAsync()
    {
        // Returning true when the race is gone lets the unsaved-change prompt go ahead with
        // leaving, even though nothing was written.
        if (race is null) return Task.FromResult(true);
        foreach (var row in rows)
            Availability.Set(availability, raceId, row.Member.Id, row.Status);
        FileManager.SaveAvailability(availability);

        // Races are reloaded from disk and only SelectedCrewIds is replaced on the fresh copy. The
        // cached race is not written back, so other race fields keep their stored values.
        var races = FileManager.LoadUpcomingRaces();
        var target = races.FirstOrDefault(r => r.Id == raceId);
        if (target is not null)
        {
            // The selection is rebuilt only from the rows on screen, so a previously picked id
            // that is no longer in the crew directory is dropped on save.
            target.SelectedCrewIds = rows.Where(r => r.Included).Select(r => r.Member.Id).ToList();
            FileManager.SaveUpcomingRaces(races);
        }
        dirty.Clear();
        return Task.FromResult(true);
    }

    // Share a text invite for THIS race (name, day + time, duration, route):
    // WhatsApp direct via wa.me first, then the system share sheet.
    private async void OnInviteCrewClicked(object sender, EventArgs e)
    {
        if (race is null) return;
        var text = BuildRaceInvite(race);
        var waUri = new Uri("https://wa.me/?text=" + Uri.EscapeDataString(text));
        bool opened = false;
        // OpenAsync may return false or throw when WhatsApp is unavailable. Both cases fall
        // through to the share sheet.
        try { opened = await Launcher.Default.OpenAsync(waUri); }
        catch { opened = false; }
        if (opened) return;

        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest { Title = "Crew availability", Subject = "Crew availability", Text = text });
        }
        catch (Exception ex)
        {
            // Share failures are shown to the user rather than thrown, because this is an async
            // void handler.
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }

    // Emoji-prefixed facts, then the "open the app" line.
    private static string BuildRaceInvite(UpcomingRace r)
    {
        var name = string.IsNullOrWhiteSpace(r.Name) ? "(unnamed race)" : r.Name;
        // This uses the same undated-means-today rule as Load, so the invite and the page show the
        // same start.
        var startsMoment = (r.Date == default(DateTime) ? DateTime.Today : r.Date.Date) + r.StartTime;
        var when = "🗓️ " + TimeFormat.WithDate(startsMoment);
        if (r.DurationHours > 0) when += $" · {r.DurationHours}h";
        if (!string.IsNullOrWhiteSpace(r.FromPort) || !string.IsNullOrWhiteSpace(r.ToPort))
            when += " · " + r.FromPort + " → " + r.ToPort;

        return string.Join('\n', new[]
        {
            "Are you on for " + name + "?",
            when,
            "",
            "if you have it, open SyneVan → crew → My availability and tap In / Maybe / Out for " + name + ". Thanks!",
        });
    }

    private static Color StatusColor(AvailabilityStatus s)
        => (Color)Microsoft.Maui.Controls.Application.Current!.Resources[Availability.ColorKey(s)];

    // ---- view-model ---------------------------------------------------------

    private sealed class Row
    {
        /// <summary>
        /// The reference fields are set in Load before the row is stored, and rows are only used
        /// after that.
        /// </summary>
        public CrewMember Member = null!;
        public AvailabilityStatus Status;
        public bool Included;
        public Button Chip = null!;
        public CheckBox Include = null!;
    }
}
