namespace SyneVan;

/// <summary>
/// Everything currently armed to fire — on the Garmin watch, and on this phone
/// too wherever Notifications / Phone alarm are on — as one tap-through list,
/// handovers first, then reminders. Reads the same file the watch-notifications
/// list is cached to (WatchNotifications.PreviewFromDisk), so it never recomputes
/// the schedule. Each row opens the page it was created on: a handover opens the
/// reminders page of the member the watch change arrives on (you), with
/// the full schedule as a fallback if that member isn't in the crew list.
/// </summary>
public partial class ScheduledAlertsPage : ContentPage
{
    private bool _opening;

    public ScheduledAlertsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Refresh();
    }

    private void Refresh()
    {
        var alerts = WatchNotifications.PreviewFromDisk();

        var surface = Resolve("BrandSurface", Color.FromArgb("#11314B"));
        var stroke = Resolve("BrandStroke", Color.FromArgb("#1F4B6B"));

        var crew = FileManager.LoadAllKnownCrew();
        var directory = new Dictionary<Guid, CrewMember>();
        // TryAdd keeps the first member seen for each Id, so a duplicate Id in the persisted crew
        // never throws and the later copy is ignored.
        foreach (var c in crew) directory.TryAdd(c.Id, c);
        var myId = AppSettings.MyCrewId;

        var rows = alerts.Select(a =>
        {
            var accent = AccentFor(a);
            // Only an alert with a CrewId that matches a known member gets an owner; a null CrewId
            // or an unknown Id gives null, and SourceFor then falls back to its generic phrases.
            var owner = a.CrewId is { } oid && directory.TryGetValue(oid, out var c) ? c : null;
            return new AlertRow
            {
                WhenText = TimeFormat.WithDate(a.At),
                Detail = a.Detail,
                KindTag = a.IsRearm ? "RE-ARM" : (a.IsHandover ? "HANDOVER" : "REMINDER"),
                KindColor = accent,
                CardColor = Blend(surface, accent, CardWash),
                EdgeColor = Blend(stroke, accent, EdgeWash),
                IsHandover = a.IsHandover,
                IsRearm = a.IsRearm,
                CrewId = a.CrewId,
                SourceText = SourceFor(a, owner, myId),
            };
        }).ToList();
        // Each row is a plain snapshot; the page only rebuilds on OnAppearing, so changes made
        // elsewhere while it is visible do not appear until it is shown again.
        BindableLayout.SetItemsSource(AlertsList, rows);

        var handovers = alerts.Count(a => a.IsHandover);
        var rearms = alerts.Count(a => a.IsRearm);
        // Whatever is neither a handover nor a re-arm counts as a reminder, so re-arm rows are
        // kept out of the reminder count shown in CountLabel.
        var reminders = alerts.Count - handovers - rearms;

        CountLabel.Text = alerts.Count != 0
            ? $"{alerts.Count} of 50 armed · {handovers} handover{(handovers == 1 ? "" : "s")}, {reminders} reminder{(reminders == 1 ? "" : "s")}"
            : "No alerts armed";

        EmptyLabel.IsVisible = alerts.Count == 0;
        if (alerts.Count == 0)
            EmptyLabel.Text = "Nothing due to fire. Generate a schedule (and enable reminders) to set them up.";

        // The note shows only when both phone switches are off; with either one on, some alerts
        // still reach this phone.
        PhoneOffNote.IsVisible = !AppSettings.NotificationsEnabled && !AppSettings.PhoneAlarmsEnabled;
        PhoneOffNote.Text = "Notifications and Phone alarm are both off (Crew ▸ Settings) — none of this will show on this phone, but your Garmin watch is unaffected.";

        // Hidden rather than emptied when there are no alerts, so EmptyLabel alone takes the
        // space.
        AlertsList.IsVisible = alerts.Count > 0;
        RearmNote.IsVisible = alerts.Count > 0;
        RearmNote.Text = rearms > 0
            ? "This race needs more alerts than the 50 the phone will hold, so the rest aren't armed yet. The list re-arms each time you open Home, and the RE-ARM reminders below are there to prompt it."
            : "The list re-arms each time you open Home, so it stays current on a long passage.";
    }

    private const float CardWash = 0.14f;
    private const float EdgeWash = 0.35f;

    private class AlertRow
    {
        public string WhenText { get; set; } = "";
        public string Detail { get; set; } = "";
        public string KindTag { get; set; } = "";
        public Color KindColor { get; set; } = Colors.Gray;
        public Color CardColor { get; set; } = Colors.Transparent;
        public Color EdgeColor { get; set; } = Colors.Transparent;
        public string SourceText { get; set; } = "";
        public bool IsHandover { get; set; }

        /// <summary>True for the synthetic re-arm rows — see AccentFor/OnAlertTapped/SourceFor.</summary>
        public bool IsRearm { get; set; }

        /// <summary>The crew member this alert was set up for, or null for a
        /// boat-wide reminder, a handover or a re-arm row.</summary>
        public Guid? CrewId { get; set; }
    }

    private static readonly Color[] CustomReminderPalette =
    [
        Color.FromArgb("#4FC28A"), Color.FromArgb("#5AD1E3"), Color.FromArgb("#6C7FD1"),
        Color.FromArgb("#C874C9"), Color.FromArgb("#C97B5C"),
    ];

    /// <summary>Re-arm and handover rows get their own accents; a custom reminder
    /// gets a palette colour picked from its label (CustomReminderColor), every
    /// other reminder the accent of its kind.</summary>
    private static Color AccentFor(WatchNotifications.ScheduledAlert a)
    {
        if (a.IsRearm) return Resolve("BrandViolet", Colors.MediumPurple);
        if (a.IsHandover) return Resolve("BrandAmber", Colors.Orange);
        // An empty label would always sum to zero, so such a reminder falls through to its kind's
        // accent instead.
        if (a.Kind == WatchEventKind.Custom && a.Subject.Length > 0) return CustomReminderColor(a.Subject);
        return a.Kind switch
        {
            WatchEventKind.Sunscreen => Resolve("BrandReminderSunscreen", Colors.Yellow),
            WatchEventKind.Meal => Resolve("BrandReminderMeal", Colors.YellowGreen),
            WatchEventKind.Medication => Resolve("BrandReminderMedication", Colors.LightCoral),
            WatchEventKind.Hydration => Resolve("BrandReminderWater", Colors.LightSkyBlue),
            _ => Resolve("BrandAqua", Colors.SkyBlue),
        };
    }

    /// <summary>Picks a palette colour from the sum of the label's characters, so
    /// the same label always gets the same colour.</summary>
    private static Color CustomReminderColor(string label)
    {
        // The sum of the character codes is taken modulo the palette length, so the index always
        // stays within 0..4. For example, "Tea" sums to 84+101+97 = 282, and 282 % 5 = 2, which
        // picks the third colour. Any anagram of a label gets the same colour.
        var index = label.Sum(c => (int)c) % CustomReminderPalette.Length;
        return CustomReminderPalette[index];
    }

    /// <summary>
    /// This is a linear mix per channel, clamped by the weights to lie between the two colours. A
    /// weight of 0.14 moves 14% of the way from the base colour to the accent, so a base red of 0.1
    /// and an accent red of 0.6 give 0.1 + 0.5 × 0.14 = 0.17. Alpha is forced opaque.
    /// </summary>
    private static Color Blend(Color baseColor, Color accent, float weight) =>
        Color.FromRgba(
            baseColor.Red + (accent.Red - baseColor.Red) * weight,
            baseColor.Green + (accent.Green - baseColor.Green) * weight,
            baseColor.Blue + (accent.Blue - baseColor.Blue) * weight,
            1f);

    /// <summary>
    /// Falls back when there is no running Application, when the key is absent, or when the
    /// resource isn't a Color.
    /// </summary>
    private static Color Resolve(string key, Color fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : fallback;

    /// <summary>
    /// Where a scheduled alert came from, in a short plain phrase. A handover is
    /// timed by your own wake-up warning when you've picked yourself in the crew,
    /// otherwise by the watch schedule. CrewId is null for a boat-wide reminder.
    /// </summary>
    private static string SourceFor(WatchNotifications.ScheduledAlert a, CrewMember? owner, Guid? myId)
    {
        if (a.IsRearm) return "Open Home to arm the rest";
        // The wording depends only on whether MyCrewId is set, not on whether that member is still
        // in the crew list; the tap handler checks for that separately.
        if (a.IsHandover) return myId != null ? "Timed by your wake-up warning" : "From the watch schedule";
        if (a.CrewId is not { } id) return "Boat-wide — set on Watch Setup";
        if (id == myId) return "From your own reminders";
        var name = owner?.DisplayName;
        return !string.IsNullOrWhiteSpace(name) ? $"From {name}'s reminders" : "From a crew member's reminders";
    }

    private async void OnAlertTapped(object? sender, TappedEventArgs e)
    {
        // Synchronous reentrancy guard, so two rapid taps can't each start their
        // own async work and race two navigations.
        if (_opening) return;
        if (sender is not BindableObject { BindingContext: AlertRow at }) return;
        _opening = true;
        try { await OpenSourceAsync(at); }
        catch (Exception ex) { CrashLog.Record("Scheduled alert tap", ex); }
        finally { _opening = false; }
    }

    /// <summary>
    /// A re-arm row goes to Home. A handover opens your own reminders page, or the
    /// full schedule if you're not in the crew list. A reminder with no owner (a
    /// boat-wide one) goes to Watch Setup. Everything else opens its owner's
    /// reminders page, unless crew read-only mode is on and it isn't yours.
    /// </summary>
    private async Task OpenSourceAsync(AlertRow row)
    {
        if (row.IsRearm)
        {
            await Shell.Current.GoToAsync("//home");
            return;
        }

        var myId = AppSettings.MyCrewId;

        if (row.IsHandover)
        {
            // A handover row carries no CrewId, so it opens the page of the local user's own
            // member.
            var wake = FindCrew(myId);
            if (wake != null) await Navigation.PushAsync(new CrewRemindersPage(wake));
            else await Navigation.PushAsync(new SchedulePage());
            return;
        }

        if (row.CrewId is not { } ownerId)
        {
            await Navigation.PushAsync(new WatchSetupPage(FileManager.LoadRaceCrew(), true, false));
            return;
        }

        // This reloads the crew from storage at tap time instead of reusing the directory built in
        // Refresh, so the lookup reflects the crew list as it stands now.
        var owner = FindCrew(ownerId);
        if (owner is null)
        {
            await Dialogs.ShowAlert(this, "Not in the crew list",
                "This reminder belongs to somebody who is no longer in the crew list, so there's no page to open for it.", "OK");
            return;
        }
        // Read-only mode only blocks other members' reminders; your own always open.
        if (ownerId != myId && CrewReadOnly.IsReadOnly)
        {
            await Dialogs.ShowAlert(this, $"{owner.DisplayName}'s reminder",
                $"This was set on {owner.DisplayName}'s own reminders — only they, or whoever runs the boat, can change it.", "OK");
            return;
        }
        await Navigation.PushAsync(new CrewRemindersPage(owner));
    }

    /// <summary>Looks a crew member up by id among everyone persisted.</summary>
    private static CrewMember? FindCrew(Guid? id) =>
        id is not { } guid ? null : FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == guid);
}
