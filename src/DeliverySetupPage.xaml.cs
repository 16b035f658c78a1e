namespace SyneVan;

// The race crew set-up process is built around the good crew on a race; a delivery is usually
// a different, smaller team. This page lays down one fresh rolling schedule for the delivery
// from whichever crew are ticked, with the duration and watch shape the skipper picks here
// rather than the race defaults.
public partial class DeliverySetupPage : ContentPage
{
    private readonly List<(CheckBox Check, CrewMember Member)> rows = new();

    public DeliverySetupPage()
    {
        InitializeComponent();

        // Sensible starting points, changed before generating if needed.
        OnDeckPicker.SelectedIndex = 1; // 2 up
        StintPicker.SelectedIndex = 1; // 2 hours

        BuildCrewList();
    }

    // Covers the app being resumed while standing on this page.
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The admin guard runs only when the crew is editable. The lock is skipped if the guard
        // refuses.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this))
            return;
        ReadOnlyLock.Apply(this);
    }

    private void BuildCrewList()
    {
        List<CrewMember> crew = FileManager.LoadRaceCrew()
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no crew there are no rows, so generating stops at the no-crew alert.
        if (crew.Count == 0)
        {
            EmptyHint.IsVisible = true;
            return;
        }

        // Names that clash get the disambiguated form by id, and the rest keep their display name.
        Dictionary<Guid, string> dedupNames = CrewNames.Disambiguate(crew);
        foreach (CrewMember member in crew)
        {
            // Default all ticked - most of the race crew sail the delivery, it's just a
            // few who drop off after the race.
            var check = new CheckBox { IsChecked = true, Scale = 0.85, MinimumHeightRequest = 0,
                MinimumWidthRequest = 0, VerticalOptions = LayoutOptions.Center };
            var label = new Label
            {
                Text = dedupNames.TryGetValue(member.Id, out string? nick) ? nick : member.DisplayName,
                VerticalOptions = LayoutOptions.Center,
                FontSize = AppFonts.Size("FontSizeCompact"),
            };

            var row = new HorizontalStackLayout
            {
                Spacing = 4,
                HeightRequest = 28,
                Children = { check, label },
            };
            CrewList.Children.Add(row);
            rows.Add((check, member));
        }
    }

    private async void OnGenerateClicked(object sender, EventArgs e)
    {
        // Rejects non-numeric, zero and negative durations.
        if (!int.TryParse(HoursEntry.Text, out int hours) || hours <= 0)
        {
            await Dialogs.ShowAlert(this, "Bad duration", "Enter a positive number of hours.", "OK");
            return;
        }

        // Builds new members with their own roles list, so forcing available and in-watch never
        // changes the loaded race crew objects.
        List<CrewMember> crew = rows
            .Where(r => r.Check.IsChecked)
            .Select(r => new CrewMember
            {
                Id = r.Member.Id,
                Name = r.Member.Name,
                Surname = r.Member.Surname,
                Roles = new List<string>(r.Member.Roles),
                IsAvailable = true,
                InWatch = true,
            })
            .ToList();

        if (crew.Count == 0)
        {
            await Dialogs.ShowAlert(this, "No crew", "Tick at least one crew member for the delivery.", "OK");
            return;
        }

        // Picker index 0 means 1 up, and the same +1 holds for stint hours. With nothing selected,
        // both fall back to 2.
        int onDeck = OnDeckPicker.SelectedIndex < 0 ? 2 : OnDeckPicker.SelectedIndex + 1;
        int stintHours = StintPicker.SelectedIndex < 0 ? 2 : StintPicker.SelectedIndex + 1;
        // The full rotation is crew × stint / on-deck hours, and never shorter than one stint plus
        // an hour. For example, 5 crew on 2-hour watches, 2 up, gives round(5 × 2 / 2) = 5, so
        // OffHours = 5 − 2 = 3. With 2 crew, 2 hours, 2 up, the raw value is 2, so the floor of 3
        // applies and OffHours = 1.
        int offHours = Math.Max(stintHours + 1, (int)Math.Round(crew.Count * stintHours / (double)onDeck));

        var definition = new WatchSystemDefinition
        {
            Code = "delivery",
            OnHours = stintHours,
            OffHours = offHours - stintHours,
        };

        DateTime now = DateTime.Now;
        // Rounds up to the next full hour, so a start at 14:37 becomes 15:00. Exactly 14:00 also
        // moves to 15:00.
        DateTime start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1);

        List<WatchShift> shifts = WatchScheduler.GenerateRollingSchedule(
            crew, definition, start, hours, "Watch Leader", null, 18, 6, 1);

        FileManager.SaveSchedule(shifts);

        // Mark this as a delivery schedule.
        WatchSystemConfig systemConfig = WatchSystemConfig.LoadFromPreferences();
        systemConfig.IsDeliverySchedule = true;
        // The saved column order is only replaced when one exists, letting the chart lay out the
        // delivery crew from scratch.
        if (systemConfig.ChartColumnOrder.Count > 0)
            systemConfig.ChartColumnOrder = new List<Guid>();
        WatchSystemConfig.SaveToPreferences(systemConfig, noteChange: true);

        DateTime end = start.AddHours(hours);
        List<WatchEvent> reminders = WatchQueue.ExpandReminders(systemConfig.Reminders, start, end,
            systemConfig.EffectiveLatitude, systemConfig.EffectiveLongitude, systemConfig.GunAt);
        reminders.AddRange(WatchQueue.ExpandCrewReminders(crew, start, end,
            systemConfig.EffectiveLatitude, systemConfig.EffectiveLongitude, null, systemConfig.GunAt));
        await WatchNotifications.RescheduleAsync(shifts, reminders, systemConfig);

        AutoBackup.WriteAsync();
        WatchSyncBridge.PushFromDiskAsync();

        await Dialogs.ShowAlert(this, "Delivery schedule",
            $"{hours}h of rolling {onDeck}-up, {stintHours}h watches for {crew.Count} crew, starting {start:ddd HH:mm}.",
            "OK");

        // The chart behind this page won't know about the new plan - drop it and show a
        // fresh one on top instead of popping back to it stale.
        INavigation nav = Navigation;
        // The fresh chart goes under this page before the pop, so the user lands on it and never
        // sees the stale chart.
        nav.InsertPageBefore(new WatchChartPage(), this);
        await nav.PopAsync();
    }
}
